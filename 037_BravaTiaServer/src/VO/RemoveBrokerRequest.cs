namespace BravaTia.Server.VO
{
    /// <summary>
    /// The RemoveBrokerRequest message: the host name of the broker to remove.
    /// </summary>
    public class RemoveBrokerRequest
    {
        public string Hostname { get; set; }
    }
}
