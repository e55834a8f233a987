namespace BravaTia.Server.VO
{
    /// <summary>
    /// The GET_USERS_PER_PROJECT request: the project whose users are listed; null when not sent.
    /// </summary>
    public class ProjectUsersRequest
    {
        public int? ProjectID { get; set; }
    }
}
