namespace BravaTia.Server.VO
{
    /// <summary>
    /// The REQ_DELETE_HOST request: the host (computer) to remove (-1 when not sent).
    /// </summary>
    public class RemoveHostRequest
    {
        public int ID { get; set; } = -1;
    }
}
