/*
 * Header of an analysis: a nullable UTC request time, a status with its OutputState description, a
 * version, and whether it came from the master.
 */
using System;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface ILicenseManagerHeader
    {
        DateTime? RequestTimeUtc { get; set; }
        LicenseManagerStatus Status { get; set; }
        Execute.OutputState StatusDescription { get; set; }
        Version Version { get; set; }
        bool IsFromMaster { get; set; }
    }
}
