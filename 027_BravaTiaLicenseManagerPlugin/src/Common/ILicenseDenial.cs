/*
 * Contract for one recorded license denial: when it happened, who was refused on which server and
 * workstation, for which vendor, product and feature version, and its error numbers and message.
 */
using System;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface ILicenseDenial
    {
        DateTime DenialTime { get; set; }
        string UserName { get; set; }
        string ServerName { get; set; }
        string Workstation { get; set; }
        string Vendor { get; set; }
        string Product { get; set; }
        string Feature { get; set; }
        string FeatureVersion { get; set; }
        int MajorError { get; set; }
        int MinorError { get; set; }
        string ErrorMessage { get; set; }
        DenialType DenialType { get; set; }
    }
}
