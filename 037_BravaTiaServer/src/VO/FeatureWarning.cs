namespace BravaTia.Server.VO
{
    /// <summary>
    /// A user holding one license on several workstations at once (double usage). HostsNames is
    /// the comma-separated list of the workstations, NumOfSeats the licenses summed over them.
    /// Borrowed is set only by the duplicate-usage query that checks borrowing ('1' borrowed).
    /// </summary>
    public class FeatureWarning
    {
        public FeatureWarning()
        {
        }

        public FeatureWarning(string userName, int licenseId, string serverName, string featureName, string hostsNames, int numOfSeats)
            : this(userName, licenseId, serverName, featureName, hostsNames, numOfSeats, null)
        {
        }

        public FeatureWarning(string userName, int licenseId, string serverName, string featureName, string hostsNames, int numOfSeats, char? borrowed)
        {
            this.UserName = userName;
            this.LicenseId = licenseId;
            this.ServerName = serverName;
            this.FeatureName = featureName;
            this.HostsNames = hostsNames;
            this.NumOfSeats = numOfSeats;
            this.Borrowed = borrowed;
        }

        public string UserName { get; set; }
        public int LicenseId { get; set; }
        public string ServerName { get; set; }
        public string FeatureName { get; set; }
        public string HostsNames { get; set; }
        public int NumOfSeats { get; set; }
        public char? Borrowed { get; set; }
    }
}
