/*
 * Holds the settings and lookup tables that the message handlers consult, all static and shared
 * across the process. The API keys, the licence status and the logging flag come from appSettings
 * when the class is first used. LoadMasterData fills the dictionaries from the WebAdmin database
 * and must run before any message is processed. Users are loaded once into the MSGCAT_ALL list,
 * and each category's subscription list holds those same UserInfo objects, so a user can be
 * matched across lists by reference.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;

using eBuzz.BaseClassesNStructs;

#endregion

namespace eBuzz.Common
{
    public static class GenericConfigManager
    {
        #region Member Variables

        /// <summary>
        /// A missing appSettings key leaves these strings null.
        /// </summary>
        public static readonly string EBUZZ_API_KEY = ConfigurationManager.AppSettings["EBUZZ_API_KEY"];
        public static readonly string EBUZZ_API_THRID_PARTY_KEY = ConfigurationManager.AppSettings["EBUZZ_API_THRID_PARTY_KEY"];
        public static readonly string EBUZZ_LICENSESTATUS = ConfigurationManager.AppSettings["EBUZZ_LICENSESTATUS"];
        /// <summary>
        /// A missing key gives false; text other than true or false in any case throws
        /// FormatException, which surfaces as TypeInitializationException on first use of the
        /// class.
        /// </summary>
        public static readonly bool DB_MESSAGE_LOGGING_ENABLED = Convert.ToBoolean(ConfigurationManager.AppSettings["DB_MESSAGE_LOGGING_ENABLED"]);

        // Message category code -> its category.
        public static readonly Dictionary<string, MessageCategoryInfo> MessageCatInfoList = new Dictionary<string, MessageCategoryInfo>();

        // Message category code -> its subscribers; MSGCAT_ALL -> every user.
        public static readonly Dictionary<string, ConcurrentDictionary<UserInfoKey, UserInfo>> SubscriptionLists = new Dictionary<string, ConcurrentDictionary<UserInfoKey, UserInfo>>();

        // User category id -> its name.
        public static readonly Dictionary<int, string> UserCategoryList = new Dictionary<int, string>();

        // (Message category id, reco sub type) -> the text of the recommendation.
        public static readonly Dictionary<Tuple<int, int>, string> dRecoMsgCatFormats = new Dictionary<Tuple<int, int>, string>();

        // The sender sources that the eBuzz licence allows.
        public static readonly List<string> AllowedRecoSenders = new List<string>();

        #endregion

        #region Public Methods

        public static void LoadMasterData()
        {
            // Each load assigns through the indexer, so a repeated key keeps the last row instead
            // of throwing.
            foreach (DataRow oRow in DataManager.GetRows("SELECT MessageCategoryId, MessageCategoryCode, IsActive FROM MessageCategories"))
            {
                MessageCatInfoList[(string)oRow["MessageCategoryCode"]] = new MessageCategoryInfo()
                {
                    MessageCategoryId = (int)oRow["MessageCategoryId"],
                    MessageCategoryCode = (string)oRow["MessageCategoryCode"],
                    IsActive = (bool)oRow["IsActive"]
                };
            }

            // Built before the subscriptions are read so that those can reuse its UserInfo
            // objects.
            ConcurrentDictionary<UserInfoKey, UserInfo> dAllUsers = new ConcurrentDictionary<UserInfoKey, UserInfo>();
            foreach (DataRow oRow in DataManager.GetRows("SELECT UserId, GroupId, CategoryId, Status FROM Users"))
            {
                UserInfoKey oKey = new UserInfoKey() { UserId = (string)oRow["UserId"], GroupId = (string)oRow["GroupId"] };
                dAllUsers[oKey] = new UserInfo() { UserDetail = new UserDetail() { CategoryId = (int)oRow["CategoryId"], Status = (int)oRow["Status"] } };
            }
            SubscriptionLists["MSGCAT_ALL"] = dAllUsers;

            foreach (DataRow oRow in DataManager.GetRows("SELECT MessageCategoryCode, UserId, GroupId FROM Subscriptions"))
            {
                string strMsgCatCode = (string)oRow["MessageCategoryCode"];
                UserInfoKey oKey = new UserInfoKey() { UserId = (string)oRow["UserId"], GroupId = (string)oRow["GroupId"] };
                if (!SubscriptionLists.ContainsKey(strMsgCatCode))
                {
                    SubscriptionLists[strMsgCatCode] = new ConcurrentDictionary<UserInfoKey, UserInfo>();
                }
                // Takes the user from MSGCAT_ALL; a subscription whose UserId and GroupId are not
                // in Users throws KeyNotFoundException and stops the load.
                SubscriptionLists[strMsgCatCode][oKey] = dAllUsers[oKey];
            }

            foreach (DataRow oRow in DataManager.GetRows("SELECT CategoryId, CategoryName FROM UserCategories"))
            {
                UserCategoryList[(int)oRow["CategoryId"]] = (string)oRow["CategoryName"];
            }

            foreach (DataRow oRow in DataManager.GetRows("SELECT MessageCategoryId, RecoSubType, FormatText FROM RecoFormats"))
            {
                // Keyed by the pair, for example (1, 2) for category 1 and sub type 2; Tuple
                // compares by its items, so a new tuple with the same values finds the entry.
                dRecoMsgCatFormats[Tuple.Create((int)oRow["MessageCategoryId"], (int)oRow["RecoSubType"])] = (string)oRow["FormatText"];
            }
        }

        #endregion
    }
}
