/*
 * One row of the Channels table, filled by ChannelManager.LoadChannelInfo and keyed there by
 * ChannelId.
 */
namespace eBuzz.BaseClassesNStructs
{
    public class ChannelInfo
    {
        #region Properties

        public int ChannelId { get; set; }
        public bool IsInBound { get; set; }
        public bool IsActive { get; set; }

        #endregion
    }
}
