namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// How a license record was created. Stored as a number (SOURCE).
    /// </summary>
    public enum LicenseCreationSource
    {
        Output = 0,
        File = 1,
        Query = 2,
        NewFile = 3,
        ConfigFile = 4,
        AdminForced = 5,
        Upload = 6,
    }
}
