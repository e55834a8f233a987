namespace BravaTia.Server.VO
{
    /// <summary>
    /// Asks for the full list of groups; disabled ones are included only when BShowDisabled is set.
    /// </summary>
    public class GroupListRequest
    {
        public bool BShowDisabled { get; set; }
    }
}
