namespace BravaTia.Server.VO
{
    /// <summary>
    /// One configuration setting (name and value) sent by a client to be stored.
    /// </summary>
    public class SettingConfigResponse
    {
        public string ConfigName { get; set; }
        public string ConfigVal { get; set; }
    }
}
