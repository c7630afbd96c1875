/*
 * Writes one MessageLog row per call through the stp_InsertMessageLog procedure on the WebAdmin
 * database.
 */
#region Using Directives

using Microsoft.Practices.EnterpriseLibrary.Data;
using eBuzz.BaseClassesNStructs;

#endregion

namespace eBuzz.Common
{
    public static class MessageLogger
    {
        #region Public Methods

        // One row in the WebAdmin database's MessageLog.
        public static void InsertMessageLog(eBuzzOutBoundMessage oMessage, int iNotifyCode, string strRemarks, string strLogTime, bool bIsError)
        {
            Database oDataBase = DatabaseFactory.CreateDatabase(DataManager.WEBADMIN_CONN_STRING);
            // Values go by position, so their order must match the procedure's parameters;
            // UserList is not written, and a null string goes as DBNull.
            oDataBase.ExecuteScalar("stp_InsertMessageLog", oMessage.RecDateTime, oMessage.GroupId, oMessage.UserId, oMessage.DealerCode,
                oMessage.Subject, oMessage.ChannelId, oMessage.DeliveryAddress, oMessage.MessageCatCode, oMessage.MessageContent,
                oMessage.PreferredChannelTemplateId, oMessage.PreferredGatewayId, oMessage.ThirdPartySender,
                iNotifyCode, strRemarks, strLogTime, bIsError);
        }

        #endregion
    }
}
