/*
 * One row of the MessageCategories table; GenericConfigManager.LoadMasterData keys these by
 * MessageCategoryCode, so a repeated code keeps only its last row.
 */
namespace eBuzz.BaseClassesNStructs
{
    public class MessageCategoryInfo
    {
        #region Properties

        public int MessageCategoryId { get; set; }
        public string MessageCategoryCode { get; set; }
        public bool IsActive { get; set; }

        #endregion
    }
}
