/*
 * Carries one processed message from a handler's ProcessMessage to its caller: its content and
 * category codes, the channel, gateway and template ids to use, and the users to reach.
 */
#region Using Directives

using System;

#endregion

namespace eBuzz.BaseClassesNStructs
{
    public class eBuzzMessage
    {
        #region Properties

        public string Subject { get; set; }
        public string MessageContent { get; set; }
        public string SenderName { get; set; }
        public string MessageCatCode { get; set; }
        public string PreferredSMSVendor { get; set; }
        public string AlternateMsg { get; set; }
        public string OnlineMsgCode { get; set; }
        public string AdditionParams { get; set; }
        public DateTime RecDataTime { get; set; }
        public bool ThirdPartySender { get; set; }
        public bool HideMsg { get; set; }
        public int[] PreferredChannelIds { get; set; }
        public int[] PreferredGatewayIds { get; set; }
        public int[] PreferredChannelTemplateIds { get; set; }
        public int[] MessageCategories { get; set; }
        public int[] PreferredUserCategories { get; set; }
        public UserInfo[] SubscribedUsers { get; set; }
        /// <summary>
        /// A second message carried with this one; the console start prints it after its parent
        /// whenever it is not null.
        /// </summary>
        public eBuzzMessage ChildMessage { get; set; }

        #endregion
    }
}
