/*
 * Names a user by a nullable ID and by user name.
 */
namespace BravaTia.Server.VO
{
    public class UserSettingsRequest
    {
        public int? UserID { get; set; }
        public string UserName { get; set; }
    }
}
