namespace BravaTia.Server.VO
{
    /// <summary>
    /// Asks for the full list of users; disabled ones are included only when BShowDisabled is set.
    /// </summary>
    public class FullUsersListRequest
    {
        public bool BShowDisabled { get; set; }
    }
}
