namespace BravaTia.Server.VO
{
    /// <summary>
    /// The REQ_DELETE_OPTFILE request: the option file to remove (-1 when not sent).
    /// </summary>
    public class RemoveOptFileRequest
    {
        public int OptFileID { get; set; } = -1;
    }
}
