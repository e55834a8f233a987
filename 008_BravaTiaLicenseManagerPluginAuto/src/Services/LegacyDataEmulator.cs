using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.ResponseMessages;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.Services
{
    public partial class LegacyDataEmulator
    {
    }
}
