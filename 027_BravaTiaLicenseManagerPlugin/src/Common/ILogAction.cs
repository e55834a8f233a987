/*
 * Contract for one action read from a license server log. It holds the time as text and in UTC,
 * the action type, product, feature and version, the server host, port and timestamp, the license
 * count, user, vendor and workstation, and the denial error fields and category.
 */
using System;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface ILogAction
    {
         string ActionTimeStr { get; set; }
         DateTime ActionTimeUtc { get; set; }
         string ActionType { get; set; }
         string Product { get; set; }
         string FeatureName { get; set; }
         string SubFeatureName { get; set; }
         string FeatureVersion { get; set; }
         /// <summary>
         /// IsOffline and IsFalseDenial are single characters, not bools.
         /// </summary>
         Char IsOffline { get; set; }
         string LicsrvHostName { get; set; }
         Int32 LicsrvPort { get; set; }
         DateTime LicsrvTimestamp { get; set; }
         int NumOfLicenses { get; set; }
         string UserName { get; set; }
         string Vendor { get; set; }
         string WorkstationName { get; set; }
         string DenialErrorMsg { get; set; }
         int DenialMajorErr { get; set; }
         int DenialMinorErr { get; set; }
         Char IsFalseDenial { get; set; }
         DenialType DenialType { get; set; }
         DenialCategory DenialCategory { get; set; }
         string SeriesNo { get; set; }
    }
}
