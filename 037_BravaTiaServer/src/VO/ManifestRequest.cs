namespace BravaTia.Server.VO
{
    /// <summary>
    /// The GET_MANIFEST request: the agent package (agent_msi) whose manifest version is asked for.
    /// </summary>
    public class ManifestRequest
    {
        public ManifestRequest(string msiPackageName)
        {
            MsiPackageName = msiPackageName;
        }

        public string MsiPackageName { get; set; }
    }
}
