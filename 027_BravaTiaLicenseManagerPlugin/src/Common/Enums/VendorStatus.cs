namespace BravaTia.LicenseManager.Plugin.Common.Enums
{
    /// <summary>
    /// State of a vendor daemon.
    /// </summary>
    public enum VendorStatus
    {
        Up = UP,
        Start = UP,
        UP = 0,
        DOWN = Down,
        Down = 1,
        Error = Down,
    }
}
