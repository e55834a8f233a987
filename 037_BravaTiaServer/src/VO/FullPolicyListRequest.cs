namespace BravaTia.Server.VO
{
    /// <summary>
    /// Asks for the full list of policies of the option file OptFileID.
    /// </summary>
    public class FullPolicyListRequest
    {
        public int OptFileID { get; set; }
    }
}
