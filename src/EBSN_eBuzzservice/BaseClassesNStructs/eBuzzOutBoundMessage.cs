/*
 * Holds one message bound for a single channel and delivery address, in the shape
 * MessageLogger.InsertMessageLog writes to the MessageLog table.
 */
#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace eBuzz.BaseClassesNStructs
{
    public class eBuzzOutBoundMessage
    {
        #region Properties

        public DateTime RecDateTime { get; set; }
        public string GroupId { get; set; }
        public string UserId { get; set; }
        public string DealerCode { get; set; }
        public string Subject { get; set; }
        public string DeliveryAddress { get; set; }
        public string MessageCatCode { get; set; }
        public string MessageContent { get; set; }
        public int ChannelId { get; set; }
        public int PreferredChannelTemplateId { get; set; }
        public int PreferredGatewayId { get; set; }
        /// <summary>
        /// The only property that InsertMessageLog does not pass to the database.
        /// </summary>
        public List<UserInfo> UserList { get; set; }
        public bool ThirdPartySender { get; set; }

        #endregion
    }
}
