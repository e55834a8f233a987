namespace BravaTia.Server.VO
{
    /// <summary>
    /// Asks for the users of the group GroupID; a null GroupID asks for the users in no group.
    /// </summary>
    public class GroupUsersRequest
    {
        public int? GroupID { get; set; }
    }
}
