/*
 * UserInfoKey is a struct, so as a dictionary key two keys with equal UserId and GroupId match,
 * while UserInfo keeps default reference equality.
 */
namespace eBuzz.BaseClassesNStructs
{
    public struct UserInfoKey
    {
        public string UserId;
        public string GroupId;
    }

    public class UserDetail
    {
        #region Properties

        public int CategoryId { get; set; }
        public int Status { get; set; }

        #endregion
    }

    public class UserInfo
    {
        #region Properties

        public UserDetail UserDetail { get; set; }

        #endregion
    }
}
