/*
 * Caches the Channels table in memory by channel id; it is loaded once at start, before any
 * message is processed.
 */
#region Using Directives

using System.Collections.Generic;
using System.Data;

using eBuzz.BaseClassesNStructs;

#endregion

namespace eBuzz.Common
{
    public static class ChannelManager
    {
        #region Member Variables

        // Channel id -> its channel.
        public static readonly Dictionary<int, ChannelInfo> ChannelInfoList = new Dictionary<int, ChannelInfo>();

        #endregion

        #region Public Methods

        public static void LoadChannelInfo()
        {
            foreach (DataRow oRow in DataManager.GetRows("SELECT ChannelId, IsInBound, IsActive FROM Channels"))
            {
                // A repeated ChannelId overwrites the earlier entry, and a null column throws
                // InvalidCastException on the cast; reloading adds and updates entries but never
                // removes one.
                ChannelInfoList[(int)oRow["ChannelId"]] = new ChannelInfo()
                {
                    ChannelId = (int)oRow["ChannelId"],
                    IsInBound = (bool)oRow["IsInBound"],
                    IsActive = (bool)oRow["IsActive"]
                };
            }
        }

        #endregion
    }
}
