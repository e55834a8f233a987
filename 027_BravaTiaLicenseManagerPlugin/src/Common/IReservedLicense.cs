/*
 * Contract for a license reservation: quantity, restriction type, name, server and port, license
 * type, version and host ID. Reservations can be compared for equality and give an abbreviation of
 * their type.
 */
using System;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface IReservedLicense : IEquatable<IReservedLicense>
    {
        int Quantity { get; set; }
        LicenseRestrictionType Type { get; set; }
        string Name { get; set; }
        string Server { get; set; }
        int Port { get; set; }
        LicenseTypes LicenseType { get; set; }
        string LicenseVersion { get; set; }
        string HostID { get; set; }

        string GetTypeAbbreviation();
    }
}
