using Newtonsoft.Json;

namespace Configuration.Browser
{
    /// <summary>
    /// Turns the prior registry values into the backup string that Configure returns and Restore
    /// takes (JSON). Null int with null text round-trips, so Restore deletes what was absent.
    /// </summary>
    class BackupStorage
    {
        public string SaveToBackup(RegistryKey[] registryKeys, BrowserConfigurationDomain domain)
            => JsonConvert.SerializeObject(new Backup { Domain = domain, Keys = registryKeys });

        public RegistryKey[] LoadFromBackup(string backup)
            => JsonConvert.DeserializeObject<Backup>(backup).Keys;

        private class Backup
        {
            public BrowserConfigurationDomain Domain { get; set; }
            public RegistryKey[] Keys { get; set; }
        }
    }
}
