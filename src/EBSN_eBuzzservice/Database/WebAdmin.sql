-- The WebAdmin database of eBuzz (PostgreSQL): the master data that the service loads at its start,
-- the recommendations it stores and the message log of what it rejects.

CREATE TABLE Channels
(
    ChannelId integer PRIMARY KEY,
    ChannelName text NOT NULL,
    IsInBound boolean NOT NULL,
    IsActive boolean NOT NULL
);

CREATE TABLE MessageCategories
(
    MessageCategoryId integer PRIMARY KEY,
    MessageCategoryCode text NOT NULL UNIQUE,
    IsActive boolean NOT NULL
);

CREATE TABLE UserCategories
(
    CategoryId integer PRIMARY KEY,
    CategoryName text NOT NULL
);

-- Status 1 is an active user.
CREATE TABLE Users
(
    UserId text NOT NULL,
    GroupId text NOT NULL,
    CategoryId integer NOT NULL REFERENCES UserCategories,
    Status integer NOT NULL,
    PRIMARY KEY (UserId, GroupId)
);

CREATE TABLE Subscriptions
(
    MessageCategoryCode text NOT NULL REFERENCES MessageCategories (MessageCategoryCode),
    UserId text NOT NULL,
    GroupId text NOT NULL,
    PRIMARY KEY (MessageCategoryCode, UserId, GroupId),
    FOREIGN KEY (UserId, GroupId) REFERENCES Users
);

-- The text of a recommendation of a message category and reco sub type,
-- with <Price>, <SQPrice>, <SLPrice>, <QTY> and <SCRIPINFO> filled in by the service.
CREATE TABLE RecoFormats
(
    MessageCategoryId integer NOT NULL REFERENCES MessageCategories,
    RecoSubType integer NOT NULL,
    FormatText text NOT NULL,
    PRIMARY KEY (MessageCategoryId, RecoSubType)
);

CREATE TABLE Recommendations
(
    sRecoId text,
    sMasterId text,
    nMarketSegmentId integer,
    nToken integer,
    nRecoType integer,
    nSubType integer,
    sScripDesc text,
    dEndTime timestamp,
    nMode text,
    sEnteredBy text,
    nEnteredPrice text,
    nStopLossPrice text,
    nSquareOffPrice text,
    nSquareOffPerc text,
    sURL text,
    sFormattedReco text,
    sSource text,
    sMsgCatId text,
    sCategoryId text,
    sUsers text,
    sMappingID text,
    dStartTime timestamp,
    sSymbol text,
    sCompanyName text,
    sRecoTag text
);

CREATE TABLE MessageLog
(
    LogId serial PRIMARY KEY,
    RecDateTime timestamp,
    GroupId text,
    UserId text,
    DealerCode text,
    Subject text,
    ChannelId integer,
    DeliveryAddress text,
    MessageCatCode text,
    MessageContent text,
    PreferredChannelTemplateId integer,
    PreferredGatewayId integer,
    ThirdPartySender boolean,
    NotifyCode integer,
    Remarks text,
    LogTime text,
    IsError boolean
);

-- Stores the recommendation of <Recommendations><RecoInfo>...</RecoInfo></Recommendations>; returns 0.
CREATE FUNCTION stp_MUInsertRecommendations(p_RecoXml text) RETURNS integer AS $$
    INSERT INTO Recommendations
    SELECT * FROM XMLTABLE('/Recommendations/RecoInfo' PASSING CAST(p_RecoXml AS xml) COLUMNS
        sRecoId text PATH 'sRecoId',
        sMasterId text PATH 'sMasterId',
        nMarketSegmentId integer PATH 'nMarketSegmentId',
        nToken integer PATH 'nToken',
        nRecoType integer PATH 'nRecoType',
        nSubType integer PATH 'nSubType',
        sScripDesc text PATH 'sScripDesc',
        dEndTime timestamp PATH 'dEndTime',
        nMode text PATH 'nMode',
        sEnteredBy text PATH 'sEnteredBy',
        nEnteredPrice text PATH 'nEnteredPrice',
        nStopLossPrice text PATH 'nStopLossPrice',
        nSquareOffPrice text PATH 'nSquareOffPrice',
        nSquareOffPerc text PATH 'nSquareOffPerc',
        sURL text PATH 'sURL',
        sFormattedReco text PATH 'sFormattedReco',
        sSource text PATH 'sSource',
        sMsgCatId text PATH 'sMsgCatId',
        sCategoryId text PATH 'sCategoryId',
        sUsers text PATH 'sUsers',
        sMappingID text PATH 'sMappingID',
        dStartTime timestamp PATH 'dStartTime',
        sSymbol text PATH 'sSymbol',
        sCompanyName text PATH 'sCompanyName',
        sRecoTag text PATH 'sRecoTag');
    SELECT 0;
$$ LANGUAGE sql;

-- One row of the message log; returns its LogId.
CREATE FUNCTION stp_InsertMessageLog(timestamp, text, text, text, text, integer, text, text, text,
    integer, integer, boolean, integer, text, text, boolean) RETURNS integer AS $$
    INSERT INTO MessageLog (RecDateTime, GroupId, UserId, DealerCode, Subject, ChannelId, DeliveryAddress, MessageCatCode,
        MessageContent, PreferredChannelTemplateId, PreferredGatewayId, ThirdPartySender, NotifyCode, Remarks, LogTime, IsError)
    VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16)
    RETURNING LogId;
$$ LANGUAGE sql;

-- Sample master data.
INSERT INTO Channels VALUES (1, 'SMS', false, true), (2, 'Email', false, true), (9, 'Broadcast', false, true);

INSERT INTO MessageCategories VALUES (1, 'EQRECO', true), (2, 'FNORECO', true), (3, 'OLDRECO', false);

INSERT INTO UserCategories VALUES (1, 'Retail'), (2, 'HNI');

INSERT INTO Users VALUES
    ('U1001', 'G1', 1, 1),
    ('U1002', 'G1', 1, 1),
    ('U1003', 'G1', 1, 2),
    ('U2001', 'G2', 2, 1),
    ('U2002', 'G2', 2, 2);

INSERT INTO Subscriptions VALUES
    ('EQRECO', 'U1002', 'G1'),
    ('EQRECO', 'U2001', 'G2'),
    ('FNORECO', 'U1001', 'G1'),
    ('FNORECO', 'U2002', 'G2'),
    ('OLDRECO', 'U1003', 'G1');

INSERT INTO RecoFormats VALUES
    (1, 101, 'BUY <SCRIPINFO> at <Price>, target <SQPrice>, stop loss <SLPrice>, qty <QTY>'),
    (1, 201, 'SELL <SCRIPINFO> at <Price>, target <SQPrice>, stop loss <SLPrice>, qty <QTY>'),
    (2, 101, 'FNO BUY <SCRIPINFO> at <Price>, target <SQPrice>, stop loss <SLPrice>, qty <QTY>'),
    (2, 201, 'FNO SELL <SCRIPINFO> at <Price>, target <SQPrice>, stop loss <SLPrice>, qty <QTY>');
