/*
 * Drives RecoMessage end to end against a live WebAdmin database holding sample data, checking the
 * returned message, the Recommendations rows it stores and the MessageLog remarks it writes on
 * rejection. Bodies are built by editing fields of one sample recommendation. The prefix "~@~###~"
 * marks a plain broker message, "~@~#~" an encrypted one, and no prefix a third-party one. Rows
 * persist across runs, so tests compare counts and log ids before and after each call rather than
 * absolute values.
 */
#region Using Directives

using System;
using System.Data;
using System.Linq;
using System.Messaging;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Practices.EnterpriseLibrary.Data;
using eBuzz.BaseClassesNStructs;
using eBuzz.Common;
using eBuzz.Messages;
using Xunit;

#endregion

namespace eBuzz.Tests
{
    // Runs recommendations as the start does, on the sample data of Database/WebAdmin.sql.
    public class RecoMessageTests
    {
        #region Member Variables

        /// <summary>
        /// Pipe-separated fields as the tests edit them: 0 channel ids, 2 to 6 the parts joined
        /// into the reco id 10122026010001AA, 7 category codes, 8 token, 9 scrip description, 11
        /// IsActive, 15 end date and time, 16 price values, 17 sender, 18 user category ids, 19
        /// user and group ids, 24 market price flags.
        /// </summary>
        private const string strSampleReco = "1$2$9|Buy call|1012|2026|01|0001|AA|EQRECO|1$2885|RELIANCE EQ||true|false|false|true|31Dec2026 15:30:00|101$2500$2600$2450$10|WA$ANALYST1|1|U1001,G1|||RELIANCE$Reliance Industries Ltd|||";
        /// <summary>
        /// The text the sample renders to for the SMS and email channels.
        /// </summary>
        private const string strSampleText = "BUY RELIANCE EQ at 2500, target 2600, stop loss 2450, qty 10";

        #endregion

        #region Constructor

        static RecoMessageTests()
        {
            // Runs once before any test, since RecoMessage reads these caches.
            GenericConfigManager.LoadMasterData();
            ChannelManager.LoadChannelInfo();
        }

        #endregion

        #region Tests

        [Fact]
        public void IsValidDateFormat_TakesDayMonthYearAndTimeOnly()
        {
            // Only the ddMMMyyyy HH:mm:ss form passes; ISO order, day 32 and a missing time all
            // fail.
            Assert.True(RecoMessage.IsValidDateFormat("31Dec2026 15:30:00"));
            Assert.False(RecoMessage.IsValidDateFormat("2026-12-31 15:30"));
            Assert.False(RecoMessage.IsValidDateFormat("32Dec2026 15:30:00"));
            Assert.False(RecoMessage.IsValidDateFormat("31Dec2026"));
        }

        [Fact]
        public void BrokerPlainReco_BroadcastsWithSmsEmailChildAndIsStored()
        {
            // Counted first because earlier runs may already have stored the same id.
            int iStored = CountRecos("10122026010001AA");

            // Channels 1$2$9 split into a channel 9 broadcast with no users and a child message on
            // channels 1 and 2 for the subscribers.
            eBuzzMessage oResult = Process("~@~###~" + strSampleReco, true);

            Assert.Equal(new[] { 9 }, oResult.PreferredChannelIds);
            Assert.StartsWith("RECO|1|1$2885|true|false|false|true|", oResult.MessageContent);
            Assert.EndsWith("|31Dec2026 15:30:00|" + strSampleText + "|", oResult.MessageContent);
            Assert.Null(oResult.SubscribedUsers);
            Assert.Equal(new[] { 1, 2 }, oResult.ChildMessage.PreferredChannelIds);
            Assert.Equal("Recommendation", oResult.ChildMessage.Subject);
            Assert.Equal(strSampleText, oResult.ChildMessage.MessageContent);
            Assert.Equal("U1001,U1002,U2001", UserIds(oResult.ChildMessage.SubscribedUsers));
            Assert.Equal(iStored + 1, CountRecos("10122026010001AA"));
            // The master reco stores 0 as its master id.
            Assert.Equal("0", Query("SELECT sMasterId FROM Recommendations WHERE sRecoId = '10122026010001AA'")[0][0]);
        }

        [Fact]
        public void BroadcastOnlyAndSmsEmailOnly_SubRecoStoresItsMaster()
        {
            string strStoredQuery = "SELECT count(*) FROM Recommendations WHERE sRecoId = '10122026010002AA' AND sScripDesc = 'M&M <EQ>' AND nToken = 0";
            int iStoredBroadcast = Convert.ToInt32(Query(strStoredQuery)[0][0]);
            // Fields 8 and 9 check that an empty token is stored as 0 and that a description with
            // &, < and > is stored as given.
            string strBroadcast = WithField(WithField(WithField(WithField(strSampleReco, 0, "9"), 5, "0002"), 8, "1$"), 9, "M&M <EQ>");
            eBuzzMessage oBroadcast = Process("~@~###~" + strBroadcast, true);
            Assert.Equal(new[] { 9 }, oBroadcast.PreferredChannelIds);
            Assert.Equal("Buy call", oBroadcast.Subject);
            Assert.StartsWith("RECO|", oBroadcast.MessageContent);
            Assert.Null(oBroadcast.SubscribedUsers);
            Assert.Null(oBroadcast.ChildMessage);
            Assert.Equal(iStoredBroadcast + 1, Convert.ToInt32(Query(strStoredQuery)[0][0]));

            int iStored = CountRecos("10122026010001AB");
            // Sub id AB of the same reco stores the AA reco as its master, as the last assert
            // checks.
            eBuzzMessage oSmsEmail = Process("~@~###~" + WithField(WithField(strSampleReco, 0, "1$2"), 6, "AB"), true);
            Assert.Equal(new[] { 1, 2 }, oSmsEmail.PreferredChannelIds);
            Assert.Equal("Recommendation", oSmsEmail.Subject);
            Assert.Equal(strSampleText, oSmsEmail.MessageContent);
            Assert.Equal("U1001,U1002,U2001", UserIds(oSmsEmail.SubscribedUsers));
            Assert.Null(oSmsEmail.ChildMessage);
            Assert.Equal(iStored + 1, CountRecos("10122026010001AB"));
            Assert.Equal("10122026010001AA", Query("SELECT sMasterId FROM Recommendations WHERE sRecoId = '10122026010001AB'")[0][0]);
        }

        [Fact]
        public void MarketPrice_FromZeroPriceOrFromFlags()
        {
            string strSmsOnly = WithField(strSampleReco, 0, "1");
            // A price of 0 in field 16, or the flags T$F$F in field 24, both render as Market
            // Price.
            Assert.Equal("BUY RELIANCE EQ at Market Price, target 2600, stop loss 2450, qty 10",
                Process("~@~###~" + WithField(strSmsOnly, 16, "101$0$2600$2450$10"), true).MessageContent);
            Assert.Equal("BUY RELIANCE EQ at Market Price, target 2600, stop loss 2450, qty 10",
                Process("~@~###~" + WithField(strSmsOnly, 24, "T$F$F"), true).MessageContent);
        }

        [Fact]
        public void BrokerEncryptedReco_ProcessedWhenItDecryptsElseLogged()
        {
            // Encrypted with the configured broker key, the reco decrypts and renders as the plain
            // one does.
            eBuzzMessage oResult = Process("~@~#~" + Encrypt(WithField(strSampleReco, 0, "1$2"), GenericConfigManager.EBUZZ_API_KEY), true);
            Assert.Equal(strSampleText, oResult.MessageContent);

            int iLastLogId = LastLogId();
            // A wrong 16-character key yields nothing usable, so the reco is rejected with one log
            // row.
            Process("~@~#~" + Encrypt(strSampleReco, "WrongBrokerKey16"), false);
            Assert.Equal("eBuzz encryption key is incorrect/ incorrect data", LogRemarksSince(iLastLogId));
        }

        [Fact]
        public void ThirdPartyReco_RejectedWithoutApiLicence()
        {
            int iLastLogId = LastLogId();
            // Without a prefix the sender counts as third party; under the test config's licence
            // settings the reco is rejected but still flagged.
            eBuzzMessage oResult = Process(strSampleReco, false);
            Assert.True(oResult.ThirdPartySender);
            Assert.Equal("eBuzz API license is not enable/ API license has expired", LogRemarksSince(iLastLogId));
        }

        [Fact]
        public void InvalidReco_RejectedWithEachErrorInOneLogRowAndNotStored()
        {
            // Five errors at once: the remarks list them in order in a single row, and the reco is
            // not stored.
            string strReco = WithField(WithField(WithField(strSampleReco, 5, "0009"), 7, "EQRECO,NOSUCH"), 15, "31-12-2026");
            strReco = WithField(WithField(WithField(strReco, 11, "yes"), 17, "XX$ANALYST1"), 19, "U9999,G9");
            int iLastLogId = LastLogId();

            Process("~@~###~" + strReco, false);

            Assert.Equal("License doesn't exist for this Sender, NOSUCH are invalid/System defined/inactive Message Category Codes, "
                + "IsActive value is invalid, Reco End DateTime is invalid date or date format is invalid, "
                + "U9999:G9 are invalid User Ids or User details not found", LogRemarksSince(iLastLogId));
            Assert.Equal(0, CountRecos("10122026010009AA"));

            iLastLogId = LastLogId();
            Process("~@~###~1$2$9|Buy call", false);
            // A body cut after two fields is logged with the exception's message rather than
            // thrown to the caller.
            Assert.Equal("Index was outside the bounds of the array.", LogRemarksSince(iLastLogId));
        }

        [Fact]
        public void Validation_RefusesInactiveCategoryUnknownUserCategoryAndBadUserFormat()
        {
            // An inactive category beside an active one, user category 7 and a user entry without
            // a group id each add their own remark.
            string strReco = WithField(WithField(WithField(strSampleReco, 7, "OLDRECO,EQRECO"), 18, "1$7"), 19, "U1001");
            int iLastLogId = LastLogId();

            Process("~@~###~" + strReco, false);

            Assert.Equal("OLDRECO are invalid/System defined/inactive Message Category Codes, 7 are invalid User Category Ids, "
                + "U1001 is invalid User detials format", LogRemarksSince(iLastLogId));

            iLastLogId = LastLogId();
            // Channel 7 is refused along with the category error.
            Process("~@~###~" + WithField(WithField(strSampleReco, 0, "7"), 7, "NOSUCH"), false);
            Assert.Equal("Channel Id is invalid, NOSUCH are invalid/System defined/inactive Message Category Codes", LogRemarksSince(iLastLogId));

            iLastLogId = LastLogId();
            // A price field with two values instead of five fails the format check alone.
            Process("~@~###~" + WithField(strSampleReco, 16, "101$2500"), false);
            Assert.Equal("Message format is invalid", LogRemarksSince(iLastLogId));
        }

        #endregion

        #region Helpers

        private static eBuzzMessage Process(string strBody, bool bExpectValid)
        {
            RecoMessage oRecoMessage = new RecoMessage();
            // The label EQRECO becomes the message category code; validity is asserted here, so
            // each call states whether it expects a reject.
            eBuzzMessage oResult = oRecoMessage.ProcessMessage(new Message(strBody) { Label = "EQRECO" });
            Assert.Equal(bExpectValid, oRecoMessage.IsValidMessage);
            return oResult;
        }

        private static string WithField(string strReco, int iPos, string strValue)
        {
            // Splits on every |, so an index past the last field throws IndexOutOfRangeException.
            string[] arrFields = strReco.Split('|');
            arrFields[iPos] = strValue;
            return string.Join("|", arrFields);
        }

        private static string Encrypt(string strText, string strKey)
        {
            // Default PKCS7 padding, matching the ECB and PKCS7 settings of TDESCrypto.Decrypt.
            using (TripleDES oTripleDES = TripleDES.Create())
            {
                oTripleDES.Mode = CipherMode.ECB;
                oTripleDES.Key = Encoding.ASCII.GetBytes(strKey);
                byte[] arrText = Encoding.UTF8.GetBytes(strText);
                return Convert.ToBase64String(oTripleDES.CreateEncryptor().TransformFinalBlock(arrText, 0, arrText.Length));
            }
        }

        // The users' ids, found by the UserInfo that the loading shares between the subscription lists.
        private static string UserIds(UserInfo[] arrUsers)
        {
            // Contains compares UserInfo by reference, which works because each subscription list
            // holds the MSGCAT_ALL objects; the ids are sorted, so their order in the array is
            // irrelevant.
            return string.Join(",", GenericConfigManager.SubscriptionLists["MSGCAT_ALL"]
                .Where(kvpair => arrUsers.Contains(kvpair.Value)).Select(kvpair => kvpair.Key.UserId).OrderBy(strUserId => strUserId));
        }

        private static DataRowCollection Query(string strQuery)
        {
            return DatabaseFactory.CreateDatabase(DataManager.WEBADMIN_CONN_STRING).ExecuteDataSet(CommandType.Text, strQuery).Tables[0].Rows;
        }

        private static int CountRecos(string strRecoId)
        {
            return Convert.ToInt32(Query("SELECT count(*) FROM Recommendations WHERE sRecoId = '" + strRecoId + "'")[0][0]);
        }

        private static int LastLogId()
        {
            // Gives 0 when the log is empty, so the first rejection's row still counts as newer.
            return Convert.ToInt32(Query("SELECT coalesce(max(LogId), 0) FROM MessageLog")[0][0]);
        }

        // The remarks of the one MessageLog row written since iLastLogId.
        private static string LogRemarksSince(int iLastLogId)
        {
            // Single fails the test when zero or several new rows were written.
            return (string)Query("SELECT Remarks FROM MessageLog WHERE LogId > " + iLastLogId).Cast<DataRow>().Single()[0];
        }

        #endregion
    }
}
