/*
 * Turns a '|'-delimited recommendation request read from a message queue into an eBuzzMessage,
 * checking every field and collecting its recipients. ProcessMessage hands the queue message to
 * ParseMessage. ParseMessage strips a prefix marker, decrypts the body when needed, splits it on
 * '|' and reads each field at the index fixed by the pos constants. Parsed values build up in the
 * instance's RecoDataObj and recipients in its UserList, and FormatMessage, InsertintoDB and
 * CloneMessage read from these. Each failed check adds text to an error buffer. An empty buffer
 * leads to InsertintoDB storing the recommendation, and any error goes to handleValidationMessage
 * instead.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Messaging;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Linq;

using Microsoft.Practices.EnterpriseLibrary.Data;
using eBuzz.BaseClassesNStructs;
using eBuzz.Common;
using static eBuzz.Common.GenericConfigManager;

#endregion

namespace eBuzz.Messages
{
    /// <summary>
    /// Handles recommendation messages. It relies on base-class members such as bValidMessage,
    /// rawMessage, enrichedMessage, MessageCatInfoList, SubscriptionLists and the template table
    /// dRecoMsgCatFormats.
    /// </summary>
    public class RecoMessage : BaseMessageCategory
    {
        #region Member Variables

        /// <summary>
        /// Zero-based indexes into the body after it is split on '|'. ParseMessage reads up to
        /// posReserved3, so a body with fewer than 25 fields throws IndexOutOfRangeException, and
        /// the outer catch reports it as a validation error.
        /// </summary>
        private const int posChannelIds = 0;
        private const int posSendBy = 1;
        private const int posRecoDate = 2;
        private const int posRecoYear = 3;
        private const int posRecoPID = 4;
        private const int posRecoMainID = 5;
        private const int posRecoSub = 6;
        private const int posMsgCatCodes = 7;
        private const int posScripData = 8;
        private const int posScripDesc = 9;
        private const int posURL = 10;
        private const int posActive = 11;
        private const int posHot = 12;
        private const int posPopup = 13;
        private const int posMessageBar = 14;
        private const int posRecoEndDateTime = 15;
        private const int posMessage = 16;
        private const int posSenderName = 17;
        private const int posUserCatIds = 18;
        private const int posUserDetails = 19;
        private const int posSMSVendor = 20;
        private const int posMappingID = 21;
        private const int posReserved1 = 22;
        private const int posReserved2 = 23;
        private const int posReserved3 = 24;
        private const int posReserved4 = 25;

        /// <summary>
        /// Length limits. iMsgCatIdLength is checked against the comma-joined category ID string,
        /// not against the number of codes. The other three limits are checked against trimmed
        /// field text, and the sender name is upper-cased first.
        /// </summary>
        private const int iMsgCatIdLength = 475;
        private const int iMessageLength = 1024;
        private const int iScripLength = 299;
        private const int iSenderLength = 20;

        /// <summary>
        /// Status filter for users added through user categories. A value of 0 accepts statuses 1
        /// and 3, and any other value needs an exact match, so 1 admits only status-1 users.
        /// </summary>
        private int iUserStatus = 1;
        /// <summary>
        /// Rebuilt by ParseMessage whenever the user-category field or the user-details field is
        /// non-empty.
        /// </summary>
        private List<string> lstUserCatId = null;
        private List<string> lstUserList = null;
        /// <summary>
        /// Set from the accepted channel IDs. Together they decide whether the result is
        /// broadcast-only, direct-only, or a broadcast parent with a direct child message.
        /// </summary>
        private bool bEmailChannel;
        private bool bSMSChannel;
        private bool bBroadcastChannel;

        /// <summary>
        /// Recipients gathered from message categories, user categories and explicit users. The key
        /// is checked before each add, so each user appears once and the first entry seen wins. It
        /// is a concurrent dictionary because Parallel.ForEach adds to it from several threads.
        /// </summary>
        ConcurrentDictionary<UserInfoKey, UserInfo> UserList = new ConcurrentDictionary<UserInfoKey, UserInfo>();

        /// <summary>
        /// Holds the parsed recommendation for this instance. FormatMessage and InsertintoDB read
        /// it, so both must run after ParseMessage has filled the fields they use.
        /// </summary>
        RecoData RecoDataObj = new RecoData();

        /// <summary>
        /// Plain field holder. Prices and quantity stay as the text received, and InsertintoDB
        /// writes them into the XML without converting them.
        /// </summary>
        public class RecoData
        {

            public string sRecoId;
            /// <summary>
            /// Set by GetRecoId to "0" for a root ID, or to the ID of the parent recommendation.
            /// </summary>
            public string sParentRecoId = "";
            public int nRecoType;
            public int nRecoSubType;
            public int nMapMktSegId;
            public int nToken;
            public string sRecoStartDate;
            public string sRecoEndDate;
            public string fPrice;
            public string fSLPrice;
            public string fSqOffPrice;
            public string sQty;
            public string sSender;
            public string sSource;
            public string sScripInfo;
            public string FormattedText;
            public string sMsgCats;
            public string sUserCats;
            public string sUsers;
            /// <summary>
            /// Filled with the ID of each valid message category, in the order the codes appear in
            /// the request.
            /// </summary>
            public List<int> MsgCatIds = new List<int>();
            public string sMode;
            public string strURL;
            public string strMappingID;
            public string strSymbol;
            public string strCompanyName;
            public string strRecoTag;

        }

        #endregion

        #region Properties

        /// <summary>
        /// Passes through to the base field messageFormatter with no checks.
        /// </summary>
        public override string MessageFormatter
        {
            get
            {
                return messageFormatter;
            }
            set
            {
                messageFormatter = value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Keeps the raw queue message and the parsed result in the base fields. Callers learn
        /// whether the message is valid from bValidMessage, which ParseMessage sets.
        /// </summary>
        public override eBuzzMessage ProcessMessage(Message oMessage)
        {
            rawMessage = oMessage;
            enrichedMessage = ParseMessage(oMessage);

            return enrichedMessage;

        }



        #endregion

        #region Private Methods

        /// <summary>
        /// Reads, checks and routes one request. It does not stop at the first bad field: it keeps
        /// checking and collects every error, and only a decryption failure or a missing license
        /// returns early. Any exception, such as too few fields or a non-numeric number, is caught
        /// and reported through handleValidationMessage.
        /// </summary>
        private eBuzzMessage ParseMessage(Message oMessage)
        {

            eBuzzMessage enrichedMsg = new eBuzzMessage();
            string[] view_data = null;
            StringBuilder ErrorMsg = new StringBuilder();
            StringBuilder sbInvalid = new StringBuilder();
            StringBuilder sbLogFormat = new StringBuilder();
            // "0" stands for "no key chosen", and the license check below treats it the same as an
            // empty key.
            string apikey = "0";
            string strMessageContent = string.Empty;
            bool bKeyEncrypted = true;

            string rawMsg;
            string strScrips;
            string strMsgCatIds;
            string strActiveFlag;
            string strPopup;
            string strHot;
            string strMessageBar;
            string strMsgDetails;
            string strsMode;


            List<int> iChannelIds = new List<int>();

            try
            {


                // A body that is not a string throws InvalidCastException, and the outer catch
                // handles it.
                rawMsg = (string)oMessage.Body;

                TDESCrypto oCrypto = new TDESCrypto();

                // The branches are checked in order. When the third-party key is set to the fixed
                // no-key value, a body starting with "~@~###~" reaches the second branch first, so
                // its prefix is not stripped and stays part of field 0.
                if (rawMsg.StartsWith("~@~#~") == true)
                {
                    // The broker prefix is removed before decryption, and the broker API key is
                    // used as the decryption key.
                    rawMsg = rawMsg.Substring("~@~#~".Length);
                    enrichedMsg.ThirdPartySender = false; //BROKER DATA
                    apikey = GenericConfigManager.EBUZZ_API_KEY;
                }
                else if (GenericConfigManager.EBUZZ_API_THRID_PARTY_KEY == "NOKEY00000000000")
                {
                    // With the no-key setting, third-party bodies are read as plain text and the
                    // license check is skipped.
                    bKeyEncrypted = false; // NO ENCRYPTION
                    enrichedMsg.ThirdPartySender = true;
                }
                else if (rawMsg.StartsWith("~@~###~") == true)
                {
                    // Broker data marked as plain text: the prefix is removed and no decryption
                    // follows.
                    rawMsg = rawMsg.Substring("~@~###~".Length);
                    bKeyEncrypted = false;
                    enrichedMsg.ThirdPartySender = false; //BROKER DATA
                }
                else
                {
                    // Any other body counts as encrypted third-party data and uses the third-party
                    // key.
                    enrichedMsg.ThirdPartySender = true;
                    apikey = GenericConfigManager.EBUZZ_API_THRID_PARTY_KEY;
                }

                enrichedMsg.Subject = string.Empty;
                enrichedMsg.MessageContent = string.Empty;
                enrichedMsg.RecDataTime = DateTime.Now;
                // The queue label is the fallback category code that FormatMessage uses when the
                // request does not name exactly one known category.
                enrichedMsg.MessageCatCode = oMessage.Label;

                // The license check applies only to encrypted third-party messages. Broker
                // messages and plain-text messages skip it.
                if (GenericConfigManager.EBUZZ_LICENSESTATUS == "ON" && enrichedMsg.ThirdPartySender == true && bKeyEncrypted == true)
                {
                    if ((apikey.Length == 0) || (apikey == "0"))
                    {
                        ErrorMsg.Append("eBuzz API license is not enable/ API license has expired, ");
                        enrichedMsg.MessageContent = strMessageContent;
                        handleValidationMessage(enrichedMsg, ErrorMsg);
                        bValidMessage = false;
                        return enrichedMsg;

                    }
                }

                if (bKeyEncrypted == true)
                {

                    try
                    {
                        // Triple-DES decryption with the chosen key. Any exception is treated as a
                        // wrong key or bad data, and the message is rejected before any field is
                        // parsed.
                        rawMsg = oCrypto.Decrypt(rawMsg, apikey);
                    }
                    catch
                    {
                        ErrorMsg.Append("eBuzz encryption key is incorrect/ incorrect data, ");
                        enrichedMsg.MessageContent = string.Empty;
                        handleValidationMessage(enrichedMsg, ErrorMsg);
                        bValidMessage = false;
                        return enrichedMsg;
                    }
                }

                // Logs the decrypted request text through the error log writer.
                LogWriter.WriteErrorLog("RecoMessage.cs", "RecoMessage.cs", "ParseMessage", "Request Msg : " + rawMsg);
                view_data = rawMsg.Split('|');

                // The sender name is trimmed and upper-cased before its length is checked, so the
                // 20-character limit applies to the trimmed text.
                enrichedMsg.SenderName = view_data[posSenderName].Trim().ToUpper();
                if (enrichedMsg.SenderName.Length == 0)
                {
                    ErrorMsg.Append("Sender Name not be provided, ");
                }
                else if (enrichedMsg.SenderName.Length > iSenderLength)
                {
                    ErrorMsg.Append("Sender Name should not be greater than ").Append(iSenderLength).Append(" characters, ");
                }
                else
                {
                    // Source and sender are separated by '$'. For example, "SRC$USR1" gives source
                    // SRC and sender USR1. Without a '$', the whole name becomes the source and
                    // sSender is left unchanged.
                    var SenderNames = enrichedMsg.SenderName.Split('$');
                    if (SenderNames.Length > 1)
                    {
                        RecoDataObj.sSource = SenderNames[0];
                        RecoDataObj.sSender = SenderNames[1];
                    }
                    else
                    {

                        RecoDataObj.sSource = enrichedMsg.SenderName;
                    }
                    // The source, not the full name, must be in AllowedRecoSenders.
                    if (!AllowedRecoSenders.Contains(RecoDataObj.sSource))
                    {
                        if ((RecoDataObj.sSource != "WA")) // for accomodation iOS and Android to send recommendation 
                            ErrorMsg.Append("License doesn't exist for this Sender, ");
                    }
                }

                strsMode = "";
                // Channel IDs are separated by '$'. Each one is kept only if it is numeric and
                // belongs to an active outbound channel. For example, "1$2$x" with 1 and 2 active
                // gives iChannelIds [1,2] and sMode "1|2". Bad entries are dropped without an
                // error, and an error is added only if none are left.
                if (view_data[posChannelIds].Trim().Length > 0)
                {
                    var ch = view_data[posChannelIds].Trim().Split('$');
                    // This is a deferred LINQ query, so it runs again against ChannelInfoList on
                    // every Contains call in the loop.
                    var ChInfo = from element in ChannelManager.ChannelInfoList.Values
                                 where (!element.IsInBound && element.IsActive)
                                 select element.ChannelId;

                    for (int i = 0; i < ch.Length; i++)
                    {
                        ch[i] = ch[i].Trim();
                        if (ch[i].Trim().Length > 0 && CommonMethods.IsNumeric(ch[i]) && ChInfo.Contains(Convert.ToInt32(ch[i])))
                        {

                            iChannelIds.Add(Convert.ToInt32(ch[i]));
                            strsMode = strsMode + ch[i] + "|";
                        }
                    }
                    if (strsMode.Length > 0)
                    {
                        // Removes the trailing '|' added after the last accepted ID.
                        RecoDataObj.sMode = strsMode.Substring(0, strsMode.Length - 1);
                    }
                    else
                    {
                        ErrorMsg.Append("Channel Id is invalid, ");
                    }
                }
                else
                {
                    ErrorMsg.Append("Channel Id not provided, ");

                }

                // The recommendation ID joins five trimmed fields with no separator. For example,
                // "A","B","C","D","AA" gives "ABCDAA".
                string strRecoId = view_data[posRecoDate].Trim() + view_data[posRecoYear].Trim() + view_data[posRecoPID].Trim() + view_data[posRecoMainID].Trim() + view_data[posRecoSub].Trim();
                if (strRecoId.Length == 0)
                {
                    ErrorMsg.Append("Reco Id not provided, ");

                }
                else
                {
                    // An ID shorter than two characters makes GetRecoId throw, and the outer catch
                    // then rejects the message.
                    GetRecoId(strRecoId);
                }


                // sbLogFormat builds the '|'-joined summary used as broadcast content. Each field
                // is added only when it is valid, in the order the checks run, so the summary's
                // layout depends on which fields passed.
                sbLogFormat.Append("RECO").Append('|');

                RecoDataObj.sScripInfo = view_data[posScripDesc].Trim();

                sbInvalid.Clear();
                // Message category codes are separated by commas. Duplicates are removed before
                // the codes are checked.
                strMsgCatIds = view_data[posMsgCatCodes].Trim();
                StringBuilder sbCatIds = new StringBuilder();
                if (strMsgCatIds.Length > 0)
                {
                    var msgCats = strMsgCatIds.Trim().Split(',').ToList().Distinct().ToList();
                    // Deferred query over active categories, evaluated again for each code
                    // checked.
                    var validCats = from element in MessageCatInfoList.Values
                                    where element.IsActive == true
                                    select element.MessageCategoryCode;



                    foreach (var category in msgCats)
                    {
                        string cat = category.Trim();
                        if (!validCats.Contains(cat))
                        {
                            sbInvalid.Append(cat).Append(",");
                        }
                        else
                        {
                            MessageCategoryInfo msgobj;
                            MessageCatInfoList.TryGetValue(cat, out msgobj);

                            // Subscribers of each valid category are merged into UserList. A user
                            // who subscribes to several requested categories is added once.
                            if (SubscriptionLists.TryGetValue(cat, out ConcurrentDictionary<UserInfoKey, UserInfo> tUserList))
                            {
                                foreach (KeyValuePair<UserInfoKey, UserInfo> kvpair in tUserList)
                                {

                                    if (!UserList.ContainsKey(kvpair.Key))
                                    {
                                        UserList.TryAdd(kvpair.Key, kvpair.Value);
                                    }
                                }

                            }

                            // The numeric category ID, not the code, is collected for storage.
                            sbCatIds.Append(msgobj.MessageCategoryId).Append(',');
                            RecoDataObj.MsgCatIds.Add(msgobj.MessageCategoryId);
                        }
                    }
                    // If any code is invalid, the error lists those codes and sMsgCats is not set.
                    // Otherwise the joined IDs are stored and their length is checked. For
                    // example, "3,17" has length 4 against the limit of 475.
                    if (sbInvalid.Length > 0)
                    {
                        sbInvalid.Remove(sbInvalid.Length - 1, 1);
                        ErrorMsg.Append(sbInvalid).Append(" are invalid/System defined/inactive Message Category Codes, ");
                    }
                    else if (sbCatIds.Length > 0)
                    {
                        sbCatIds.Remove(sbCatIds.Length - 1, 1);
                        RecoDataObj.sMsgCats = Convert.ToString(sbCatIds);
                        if (sbCatIds.Length > iMsgCatIdLength)
                        {
                            ErrorMsg.Append("Message Category Codes list exceeds maximum limit, ");
                        }
                    }

                    // Added to the summary even when it is empty because of invalid codes.
                    sbLogFormat.Append(sbCatIds).Append('|');

                }
                sbInvalid.Clear();
                strScrips = view_data[posScripData].Trim();
                // The scrip field has the form "segment$token". For example, "1$22" gives
                // nMapMktSegId 1 and nToken 22. Non-numeric parts throw FormatException, and the
                // outer catch handles it.
                if (strScrips.Length > 0 && strScrips.Length > iScripLength)
                {
                    ErrorMsg.Append("Scrip data field exceeds maximum limit, ");
                }
                else if (strScrips.Length == 0)
                {
                    ErrorMsg.Append("Scrip data not provided, ");
                }
                else
                {
                    sbLogFormat.Append(strScrips).Append('|');
                    var strInfo = strScrips.Split('$');
                    if ((strInfo[0] != null && strInfo[0] != ""))
                    {
                        RecoDataObj.nMapMktSegId = Convert.ToInt32(strInfo[0]);
                    }

                    if ((strInfo.Length > 1) && (strInfo[1] != null && strInfo[1] != ""))
                    {
                        RecoDataObj.nToken = Convert.ToInt32(strInfo[1]);
                    }

                    // Reserved field 1 carries "symbol$company". A missing part becomes an empty
                    // string. These are read only when the scrip field is valid.
                    var strSymbolInfo = view_data[posReserved1].Trim().Split('$');
                    if ((strSymbolInfo.Length > 0) && (strSymbolInfo[0] != null && strSymbolInfo[0] != ""))
                    {
                        RecoDataObj.strSymbol = strSymbolInfo[0];
                    }
                    else
                    {
                        RecoDataObj.strSymbol = "";
                    }
                    if ((strSymbolInfo.Length > 1) && (strSymbolInfo[1] != null && strSymbolInfo[1] != ""))
                    {
                        RecoDataObj.strCompanyName = strSymbolInfo[1];
                    }
                    else
                    {
                        RecoDataObj.strCompanyName = "";
                    }
                }

                // Reserved field 2 is a free-text tag stored as given, or as an empty string.
                var strRecoTag = view_data[posReserved2].Trim();
                if (strRecoTag.Length > 0)
                {
                    RecoDataObj.strRecoTag = strRecoTag;
                }
                else
                {
                    RecoDataObj.strRecoTag = "";
                }


                strMsgDetails = String.Empty;
                // Reserved field 3 holds the '$'-separated market-price flags that FormatMessage
                // reads. An empty value selects FormatMessage's default price handling.
                if (view_data[posReserved3] != null && view_data[posReserved3].Length > 0)
                {
                    LogWriter.WriteErrorLog("RecoMessage.cs", "RecoMessage.cs", "ParseMessage", "strMsgDetials Reserved field 3 : " + view_data[posReserved3].Trim());
                    strMsgDetails = view_data[posReserved3].Trim();
                }



                // IsActive, IsHot and IsPopup must each be "true" or "false" in any letter case.
                // They are only checked and added to the summary, and none of them is stored in
                // RecoDataObj.
                strActiveFlag = view_data[posActive].Trim().ToLower();

                if (strActiveFlag.Length == 0)
                {
                    ErrorMsg.Append("IsActive not provided, ");
                }
                else if ((strActiveFlag == "true") || (strActiveFlag == "false"))
                {
                    sbLogFormat.Append(strActiveFlag).Append('|');
                }
                else
                {
                    ErrorMsg.Append("IsActive value is invalid, ");
                }

                strHot = view_data[posHot].Trim().ToLower();
                if (strHot.Length == 0)
                {
                    ErrorMsg.Append("IsHot not provided, ");
                }
                else if ((strHot == "true") || (strHot == "false"))
                {
                    sbLogFormat.Append(strHot).Append('|');
                }
                else
                {
                    ErrorMsg.Append("IsHot value is invalid, ");
                }

                strPopup = view_data[posPopup].Trim().ToLower();
                if (strPopup.Length == 0)
                {
                    ErrorMsg.Append("IsPopup not provided, ");
                }
                else if ((strPopup == "true") || (strPopup == "false"))
                {
                    sbLogFormat.Append(strPopup).Append('|');
                }
                else
                {
                    ErrorMsg.Append("IsPopup value is invalid, ");
                }

                // MessageBar has no separate empty check, so an empty value is reported as
                // invalid.
                strMessageBar = view_data[posMessageBar].Trim().ToLower();
                if ((strMessageBar == "true") || (strMessageBar == "false"))
                {
                    sbLogFormat.Append(strMessageBar).Append('|');
                }
                else
                {
                    ErrorMsg.Append("IsMessageBar value is invalid, ");
                }
                // The start time is the time of parsing, in the same ddMMMyyyy HH:mm:ss shape that
                // IsValidDateFormat accepts for the end time.
                RecoDataObj.sRecoStartDate = DateTime.Now.ToString("ddMMMyyyy HH:mm:ss");

                sbLogFormat.Append(RecoDataObj.sRecoStartDate).Append('|');
                RecoDataObj.strURL = view_data[posURL].Trim();
                RecoDataObj.strMappingID = view_data[posMappingID].Trim();
                // The end time must match IsValidDateFormat and is stored as the text received.
                string strRecoEndDateTime = view_data[posRecoEndDateTime].Trim();
                if (strRecoEndDateTime.Length == 0)
                {
                    ErrorMsg.Append("Reco End DateTime not provided, ");
                }
                else if (IsValidDateFormat(strRecoEndDateTime))
                {
                    sbLogFormat.Append(strRecoEndDateTime).Append('|');
                    RecoDataObj.sRecoEndDate = strRecoEndDateTime;
                }
                else
                {
                    ErrorMsg.Append("Reco End DateTime is invalid date or date format is invalid, ");
                }

                // The message field has the form "subType$price$squareOffPrice$stopLossPrice$qty",
                // with at least five parts and a numeric first part. For example,
                // "105$250$270$240$10" gives nRecoType 1, nRecoSubType 105, fPrice 250,
                // fSqOffPrice 270, fSLPrice 240 and sQty 10.
                strMessageContent = view_data[posMessage].Trim();
                if (strMessageContent.Length == 0)
                {
                    ErrorMsg.Append("Message not provided, ");
                }
                else if (strMessageContent.Length > iMessageLength)
                {
                    ErrorMsg.Append("Message is greater than ").Append(iMessageLength).Append(" characters, ");
                }
                else if (strMessageContent.Split('$').Length < 5 || !CommonMethods.IsNumeric(strMessageContent.Split('$')[0]))
                {
                    ErrorMsg.Append("Message format is invalid, ");
                }
                else
                {
                    var strMessage = strMessageContent.Split('$');
                    // Subtypes from 100 to 199 give type 1, and 200 or more give type 2. A subtype
                    // below 100 leaves nRecoType unchanged.
                    if (Convert.ToInt32(strMessage[0]) >= 100 && Convert.ToInt32(strMessage[0]) < 200)
                    {
                        RecoDataObj.nRecoType = 1;
                    }
                    else if (Convert.ToInt32(strMessage[0]) >= 200)
                    {
                        RecoDataObj.nRecoType = 2;

                    }
                    if (strMessage[0] != "")
                    {
                        RecoDataObj.nRecoSubType = Convert.ToInt32(strMessage[0].Trim());
                    }
                    if (strMessage[1] != "")
                    {
                        RecoDataObj.fPrice = strMessage[1].Trim();
                    }
                    if (strMessage[2] != "")
                    {
                        RecoDataObj.fSqOffPrice = strMessage[2].Trim();
                    }
                    if (strMessage[3] != "")
                    {
                        RecoDataObj.fSLPrice = strMessage[3].Trim();
                    }
                    if (strMessage[4] != "")
                    {
                        RecoDataObj.sQty = strMessage[4].Trim();
                    }
                    // Runs only after the subtype, prices and quantity are set, because the
                    // template lookup and placeholder values come from them. The raw request text
                    // is replaced by the formatted template output.
                    strMessageContent = FormatMessage(strMsgCatIds, enrichedMsg.MessageCatCode, strMsgDetails);
                    sbLogFormat.Append(strMessageContent).Append('|');
                }
                sbInvalid.Clear();

                // User category IDs are separated by '$'. Each must be numeric and present in
                // UserCategoryList, and invalid ones are collected for a single error.
                if (view_data[posUserCatIds].Trim().Length > 0)
                {
                    RecoDataObj.sUserCats = view_data[posUserCatIds].Trim();
                    var strUserCatIds = view_data[posUserCatIds].Trim().Split('$').ToList().Distinct().ToList();
                    lstUserCatId = new List<string>();
                    foreach (string arrElement in strUserCatIds)
                    {
                        string strUserCat = arrElement.Trim();
                        if (!CommonMethods.IsNumeric(strUserCat) || !UserCategoryList.ContainsKey(Convert.ToInt32(strUserCat)))
                        {
                            sbInvalid.Append(strUserCat).Append(",");

                        }
                        else
                        {
                            lstUserCatId.Add(strUserCat);

                        }

                    }

                    foreach (string strUserCat in lstUserCatId)
                    {
                        int intUserCat = Convert.ToInt32(strUserCat);

                        // Adds users from the all-users list whose category matches and whose
                        // status passes the iUserStatus filter, skipping users already in
                        // UserList. TryAdd keeps the parallel adds free of duplicates.
                        Parallel.ForEach(SubscriptionLists["MSGCAT_ALL"].Where(entry => (entry.Value.UserDetail.CategoryId == intUserCat) && !UserList.ContainsKey(entry.Key) && ((iUserStatus == 0 && (entry.Value.UserDetail.Status == 1 || entry.Value.UserDetail.Status == 3)) || (iUserStatus != 0 && entry.Value.UserDetail.Status == iUserStatus))), item =>
                        {
                            UserList.TryAdd(item.Key, item.Value);
                        });
                    }
                }
                // This check sits outside the block above, but sbInvalid was cleared beforehand,
                // so it reports only invalid user categories.
                if (sbInvalid.Length > 0)
                {
                    sbInvalid.Remove(sbInvalid.Length - 1, 1);
                    ErrorMsg.Append(sbInvalid).Append(" are invalid User Category Ids, ");
                }

                sbInvalid.Clear();

                // Explicit users are separated by '$', and each entry has the form
                // "userId,groupId". For example, "U1,G1$U2" adds U1/G1 if it is known and reports
                // "U2" as a bad format.
                if (view_data[posUserDetails].Trim().Length > 0)
                {
                    RecoDataObj.sUsers = view_data[posUserDetails].Trim();
                    var userDetails = new ConcurrentDictionary<UserInfoKey, UserInfo>();

                    var strUserList = view_data[posUserDetails].Trim().Split('$').ToList();
                    lstUserList = new List<string>();
                    foreach (string strUser in strUserList)
                    {
                        string[] arrInfo = strUser.Trim().Split(',');
                        if (arrInfo.Length != 2)
                        {
                            ErrorMsg.Append(sbInvalid).Append(strUser + " is invalid User detials format, ");
                            continue;

                        }

                        UserInfoKey oUserKey;
                        oUserKey.UserId = arrInfo[0].Trim();
                        oUserKey.GroupId = arrInfo[1].Trim();

                        // Only users present in the all-users subscription list are accepted.
                        // Unknown pairs are reported as "userId:groupId".
                        if (SubscriptionLists["MSGCAT_ALL"].TryGetValue(oUserKey, out UserInfo oUserInfo))
                        {
                            if (!UserList.ContainsKey(oUserKey))
                            {
                                userDetails.TryAdd(oUserKey, oUserInfo);
                            }

                            lstUserList.Add(strUser);
                        }
                        else
                        {
                            sbInvalid.Append(oUserKey.UserId).Append(":").Append(oUserKey.GroupId).Append(",");
                        }

                    }


                    if (sbInvalid.Length > 0)
                    {
                        sbInvalid.Remove(sbInvalid.Length - 1, 1);
                        ErrorMsg.Append(sbInvalid).Append(" are invalid User Ids or User details not found, ");
                    }

                    // Merges the explicit users into UserList, skipping users already added
                    // through categories.
                    Parallel.ForEach(userDetails.Where(entry => !UserList.ContainsKey(entry.Key)), item =>
                    {
                        UserList.TryAdd(item.Key, item.Value);
                    });
                }


                enrichedMsg.PreferredGatewayIds = null;
                enrichedMsg.PreferredChannelTemplateIds = null;
                enrichedMsg.MessageCategories = null;
                enrichedMsg.PreferredUserCategories = null;
                enrichedMsg.PreferredSMSVendor = string.Empty;
                enrichedMsg.MessageContent = strMessageContent;
                // The subject comes from the SendBy field. The routing below may replace it.
                enrichedMsg.Subject = view_data[posSendBy].Trim();
                // No recipients gives null rather than an empty array.
                if (UserList.Count != 0)
                {
                    enrichedMsg.SubscribedUsers = UserList.Values.ToArray();
                }
                else
                {
                    enrichedMsg.SubscribedUsers = null;
                }
                enrichedMsg.PreferredChannelIds = iChannelIds.ToArray();
                if (iChannelIds.Contains((int)eBuzzChannels.Broadcast))
                {
                    bBroadcastChannel = true;
                }
                // Channel ID 2 sets the email flag and ID 1 sets the SMS flag.
                if (iChannelIds.Contains(2))
                {
                    bEmailChannel = true;
                }
                if (iChannelIds.Contains(1))
                {
                    bSMSChannel = true;
                }
                // Broadcast only: the content becomes the summary built in sbLogFormat, and no
                // individual users are addressed.
                if ((bBroadcastChannel && !bEmailChannel && !bSMSChannel))
                {
                    enrichedMsg.MessageContent = sbLogFormat.ToString();
                    enrichedMsg.SubscribedUsers = null;

                }

                // if email/SMS/Both->with/without BroadCast
                else
                {
                    // Email and/or SMS without broadcast: the formatted recommendation text is
                    // sent with the subject "Recommendation".
                    if (!(bBroadcastChannel))
                    {
                        if ((bEmailChannel || bSMSChannel))
                        {
                            enrichedMsg.MessageContent = strMessageContent;
                            enrichedMsg.Subject = "Recommendation";
                        }
                    }
                    else
                    {


                        // Email/SMS/Both with Broadcast 
                        if ((bBroadcastChannel))
                        {
                            if ((bEmailChannel || bSMSChannel))
                            {
                                // Broadcast mixed with email/SMS: the clone is taken before the
                                // users and content are cleared, so the child keeps the recipients
                                // and formatted text. The parent then becomes a broadcast-only
                                // summary.
                                enrichedMsg.ChildMessage = CloneMessage(enrichedMsg);
                                enrichedMsg.SubscribedUsers = null;
                                enrichedMsg.MessageContent = sbLogFormat.ToString();

                                // Removes the direct channels from the parent so only the child
                                // carries them.
                                if (iChannelIds.Contains(2))
                                    iChannelIds.Remove(2);
                                if (iChannelIds.Contains(1))
                                    iChannelIds.Remove(1);
                                enrichedMsg.PreferredChannelIds = iChannelIds.ToArray();
                            }
                        }
                    }

                }

                //Post Validation
                if (ErrorMsg.Length == 0)
                {
                    // The recommendation is stored only when no check failed.
                    bValidMessage = true;
                    InsertintoDB();
                }
                else
                {

                    // The request's own message text is logged with the errors, not the summary.
                    enrichedMsg.MessageContent = strMessageContent;
                    handleValidationMessage(enrichedMsg, ErrorMsg);


                    bValidMessage = false;
                }

            }

            catch (Exception ex)
            {
                // Any exception, including missing fields, bad number parsing or a missing
                // template, ends up here and marks the message invalid.
                LogWriter.WriteErrorLog("RecoMessage.cs", "RecoMessage", "ProcessMessage", ex.ToString());
                bValidMessage = false;
                ErrorMsg.Append(ex.Message).Append(", ");
                enrichedMsg.MessageContent = strMessageContent;
                // Nested try so that a failure while logging the validation error does not leave
                // this method.
                try
                {
                    handleValidationMessage(enrichedMsg, ErrorMsg);
                }
                catch (Exception exLog)
                {
                    LogWriter.WriteErrorLog("RecoMessage.cs", "RecoMessage", "ProcessMessage", exLog.ToString());
                }
            }
            return (enrichedMsg);
        }

        /// <summary>
        /// Builds one RecoInfo XML element from RecoDataObj by concatenating strings and passes it
        /// to the insert procedure. Free-text fields go through SecurityElement.Escape, while
        /// numeric, date, mode, source and ID-list fields are inserted as they are.
        /// </summary>
        private void InsertintoDB()
        {
            string strReco = "";
            strReco += "<Recommendations><RecoInfo>";
            strReco += "<sRecoId>" + SecurityElement.Escape(RecoDataObj.sRecoId) + "</sRecoId>";
            strReco += "<sMasterId>" + SecurityElement.Escape(RecoDataObj.sParentRecoId) + "</sMasterId>";
            strReco += "<nMarketSegmentId>" + RecoDataObj.nMapMktSegId + "</nMarketSegmentId>";
            strReco += "<nToken>" + RecoDataObj.nToken + "</nToken>";
            strReco += "<nRecoType>" + RecoDataObj.nRecoType + "</nRecoType>";
            strReco += "<nSubType>" + RecoDataObj.nRecoSubType + "</nSubType>";
            strReco += "<sScripDesc>" + SecurityElement.Escape(RecoDataObj.sScripInfo) + "</sScripDesc>";
            strReco += "<dEndTime>" + RecoDataObj.sRecoEndDate + "</dEndTime>";
            strReco += "<nMode>" + RecoDataObj.sMode + "</nMode>";
            strReco += "<sEnteredBy>" + SecurityElement.Escape(RecoDataObj.sSender) + "</sEnteredBy>";
            strReco += "<nEnteredPrice>" + SecurityElement.Escape(RecoDataObj.fPrice) + "</nEnteredPrice>";
            strReco += "<nStopLossPrice>" + SecurityElement.Escape(RecoDataObj.fSLPrice) + "</nStopLossPrice>";
            strReco += "<nSquareOffPrice>" + SecurityElement.Escape(RecoDataObj.fSqOffPrice) + "</nSquareOffPrice>";
            strReco += "<nSquareOffPerc>" + SecurityElement.Escape(RecoDataObj.sQty) + "</nSquareOffPerc>";
            strReco += "<sURL>" + SecurityElement.Escape(RecoDataObj.strURL) + "</sURL>";
            strReco += "<sFormattedReco>" + SecurityElement.Escape(RecoDataObj.FormattedText) + "</sFormattedReco>";
            strReco += "<sSource>" + RecoDataObj.sSource + "</sSource>";
            strReco += "<sMsgCatId>" + RecoDataObj.sMsgCats + "</sMsgCatId>";
            strReco += "<sCategoryId>" + RecoDataObj.sUserCats + "</sCategoryId>";
            strReco += "<sUsers>" + RecoDataObj.sUsers + "</sUsers>";
            strReco += "<sMappingID>" + SecurityElement.Escape(RecoDataObj.strMappingID) + "</sMappingID>";
            strReco += "<dStartTime>" + RecoDataObj.sRecoStartDate + "</dStartTime>";
            strReco += "<sSymbol>" + SecurityElement.Escape(RecoDataObj.strSymbol) + "</sSymbol>";
            strReco += "<sCompanyName>" + SecurityElement.Escape(RecoDataObj.strCompanyName) + "</sCompanyName>";
            strReco += "<sRecoTag>" + SecurityElement.Escape(RecoDataObj.strRecoTag) + "</sRecoTag>";
            strReco += "</RecoInfo></Recommendations>";
            // Creates the database from the admin connection string on every call.
            Database oDataBase = DatabaseFactory.CreateDatabase(DataManager.WEBADMIN_CONN_STRING);

            // Any scalar result other than "0" is logged with the recommendation and parent IDs.
            if (Convert.ToString(oDataBase.ExecuteScalar("stp_MUInsertRecommendations", strReco)) != "0")
            {
                LogWriter.WriteErrorLog("RecoMessage.cs", "RecoMessage", "InsertintoDB", RecoDataObj.sRecoId + "-" + RecoDataObj.sParentRecoId);
            }
        }

        /// <summary>
        /// Builds the direct-delivery child of a broadcast message. Most values, including the
        /// SubscribedUsers array reference, are copied from the original. The channel list is
        /// copied without the broadcast channel, and ChildMessage is null so children are never
        /// nested.
        /// </summary>
        private eBuzzMessage CloneMessage(eBuzzMessage origMsg)
        {
            eBuzzMessage Clonedata = new eBuzzMessage()
            {
                SubscribedUsers = origMsg.SubscribedUsers,
                MessageContent = origMsg.MessageContent,
                Subject = "Recommendation",
                PreferredGatewayIds = origMsg.PreferredGatewayIds,
                PreferredChannelTemplateIds = origMsg.PreferredChannelTemplateIds,
                PreferredUserCategories = origMsg.PreferredUserCategories
            };

            // Works on a copy of the channel IDs, so the original message's array is not changed.
            var chId = origMsg.PreferredChannelIds.ToList();
            if (chId.Contains((int)eBuzzChannels.Broadcast))
                chId.Remove((int)eBuzzChannels.Broadcast);
            Clonedata.PreferredChannelIds = chId.ToArray();
            Clonedata.MessageCategories = origMsg.MessageCategories;
            Clonedata.MessageCatCode = origMsg.MessageCatCode;
            Clonedata.RecDataTime = origMsg.RecDataTime;
            Clonedata.HideMsg = origMsg.HideMsg;
            Clonedata.AlternateMsg = origMsg.AlternateMsg;
            Clonedata.ThirdPartySender = origMsg.ThirdPartySender;
            Clonedata.SenderName = origMsg.SenderName;
            Clonedata.PreferredSMSVendor = origMsg.PreferredSMSVendor;
            Clonedata.OnlineMsgCode = origMsg.OnlineMsgCode;
            Clonedata.AdditionParams = origMsg.AdditionParams;
            Clonedata.ChildMessage = null;
            return Clonedata;
        }

        /// <summary>
        /// Logs a rejected message as a broadcast outbound record with the validation-error code.
        /// It uses the base MessageCatCode, not the message's own code. bValidMessage is set to
        /// false whether or not logging is enabled.
        /// </summary>
        private void handleValidationMessage(eBuzzMessage oMessage, StringBuilder sbErrorMsg)
        {
            if (GenericConfigManager.DB_MESSAGE_LOGGING_ENABLED == true)
            {
                // Removes the trailing ", " that every error fragment ends with. This requires at
                // least one error in the buffer.
                sbErrorMsg.Remove(sbErrorMsg.Length - 2, 2);
                eBuzzOutBoundMessage oMsg = new eBuzzOutBoundMessage()
                {
                    RecDateTime = oMessage.RecDataTime,
                    GroupId = string.Empty,
                    UserId = string.Empty,
                    DealerCode = null,
                    Subject = oMessage.Subject,
                    ChannelId = (int)eBuzzChannels.Broadcast,
                    DeliveryAddress = null,
                    MessageCatCode = MessageCatCode,
                    MessageContent = oMessage.MessageContent,
                    PreferredChannelTemplateId = -1,
                    PreferredGatewayId = -1,
                    UserList = null,
                    ThirdPartySender = oMessage.ThirdPartySender
                };
                MessageLogger.InsertMessageLog(oMsg, (int)MessageNotifyCode.OnValidationErr, sbErrorMsg.ToString(), DateTime.Now.ToString(), true);
            }
            bValidMessage = false;
        }

        /// <summary>
        /// Picks a category for the template: the request's code if it names exactly one known
        /// category, otherwise the queue label. The template is then looked up by (category ID,
        /// subtype), and a missing pair throws KeyNotFoundException. The text is stored in
        /// RecoDataObj.FormattedText for InsertintoDB.
        /// </summary>
        public string FormatMessage(string msgCatCodes, string defaultMsgCatCode, string marketPriceFlags)
        {
            string MsgCatCode = "";

            var catIds = msgCatCodes.Trim().Split(',');
            if (catIds.Length == 1 && MessageCatInfoList.ContainsKey(catIds[0]))
            {
                MsgCatCode = catIds[0];
            }
            else
            {
                MsgCatCode = defaultMsgCatCode;
            }

            MessageCatInfoList.TryGetValue(MsgCatCode, out MessageCategoryInfo oMsgCatInfo);
            int ParCatId = oMsgCatInfo.MessageCategoryId;
            string MessageContent = dRecoMsgCatFormats[Tuple.Create(ParCatId, RecoDataObj.nRecoSubType)];
            // The flags must have three '$'-separated parts. For example, "T$F$T" replaces <Price>
            // with "Market Price", <SQPrice> with fSqOffPrice, and <SLPrice> with "Market Price".
            // A value other than "T" uses the price.
            if (marketPriceFlags.Length > 0)
            {
                var strDetails = marketPriceFlags.Split('$');
                String mP = strDetails[0];
                String sP = strDetails[1];
                String sP_SL = strDetails[2];

                if (mP == "T")
                {
                    MessageContent = MessageContent.Replace("<Price>", "Market Price");
                }
                else
                {
                    MessageContent = MessageContent.Replace("<Price>", RecoDataObj.fPrice);

                }
                if (sP == "T")
                {
                    MessageContent = MessageContent.Replace("<SQPrice>", "Market Price");
                }
                else
                {
                    MessageContent = MessageContent.Replace("<SQPrice>", RecoDataObj.fSqOffPrice);
                }
                if (sP_SL == "T")
                {
                    MessageContent = MessageContent.Replace("<SLPrice>", "Market Price");
                }
                else
                {
                    MessageContent = MessageContent.Replace("<SLPrice>", RecoDataObj.fSLPrice);
                }
                MessageContent = MessageContent.Replace("<QTY>", RecoDataObj.sQty);
                MessageContent = MessageContent.Replace("<SCRIPINFO>", RecoDataObj.sScripInfo);
            }
            else
            {
                // Without flags, <Price> shows the price only when it parses as a number above
                // zero. "250" stays "250", while "0" or text becomes "Market Price". The other
                // placeholders are filled with their values as given.
                string strPrice = "";
                if (double.TryParse(RecoDataObj.fPrice, out double price))
                {

                    if (price > 0)
                    {
                        strPrice = RecoDataObj.fPrice;
                    }
                    else
                    {
                        strPrice = "Market Price";
                    }
                }
                else
                {
                    strPrice = "Market Price";
                }


                MessageContent = MessageContent.Replace("<Price>", strPrice);
                MessageContent = MessageContent.Replace("<SLPrice>", RecoDataObj.fSLPrice);
                MessageContent = MessageContent.Replace("<QTY>", RecoDataObj.sQty);
                MessageContent = MessageContent.Replace("<SCRIPINFO>", RecoDataObj.sScripInfo);
                MessageContent = MessageContent.Replace("<SQPrice>", RecoDataObj.fSqOffPrice);
            }

            LogWriter.WriteErrorLog("RecoMessage.cs", "RecoMessages", "ParseMessage", "RecoDataObj.FormattedText : " + MessageContent);
            RecoDataObj.FormattedText = MessageContent;
            return MessageContent;
        }

        /// <summary>
        /// Checks only the shape: a day of one or two digits, a three-letter month in any case, a
        /// four-digit year, a space, then 24-hour HH:mm:ss. A day number that does not exist in the
        /// given month still matches.
        /// </summary>
        public static bool IsValidDateFormat(string strSource)
        {

            Regex p = new Regex(@"^([012]?\d|3[01])([Jj][Aa][Nn]|[Ff][Ee][bB]|[Mm][Aa][Rr]|[Aa][Pp][Rr]|[Mm][Aa][Yy]|[Jj][Uu][Nn]|[Jj][Uu][Ll]|[aA][Uu][gG]|[Ss][eE][pP]|[oO][Cc][Tt]|[Nn][oO][Vv]|[Dd][Ee][Cc])([0-9]{4})( ([0-1][0-9]|2[0-3])(:[0-5][0-9]){2})$");
            if (p.IsMatch(strSource))
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Stores the ID and works out its parent from the last two characters. An ID ending in
        /// "AA" is a root and gets parent "0". Any other ending is replaced with "AA", so "R123AB"
        /// gets parent "R123AA". An ID shorter than two characters throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void GetRecoId(string strRecoId)
        {
            RecoDataObj.sRecoId = strRecoId;

            string strSuffix = strRecoId.Substring(strRecoId.Length - 2);
            string strPreId = "";
            if (strSuffix == "AA")
            {
                strPreId = "0";
            }
            else
            {
                strPreId = strRecoId.Substring(0, strRecoId.Length - 2) + "AA";
            }
            RecoDataObj.sParentRecoId = strPreId;
        }

        #endregion
    }
}
