/*
 * Holds the query values parsed from one device row on a clients list page; they later form the
 * URL of that device's details request.
 */
namespace BravaTia.LicenseManager.Plugin.Nvidia
{
    public class HTMLClientEntry
    {
        internal string ClientId;
        internal string Page;
        internal string DeviceId;
        internal string DeviceHostmachineTypes;
        internal string DeviceHostidTypes;
    }
}
