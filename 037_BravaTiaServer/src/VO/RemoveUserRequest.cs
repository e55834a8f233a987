namespace BravaTia.Server.VO
{
    /// <summary>
    /// The REQ_DELETE_USER request: the user to remove (-1 when not sent).
    /// </summary>
    public class RemoveUserRequest
    {
        public int ID { get; set; } = -1;
    }
}
