/*
 * Describes one current license session row: feature, vendor, workstation, times, handle and
 * owning server details. Its setters are internal, so only code in this assembly fills it.
 * CurrentSessionHeaderKeyComparer treats rows with the same SessionID as the same session,
 * whatever their other fields.
 */
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.Server.DAL.Domain
{
    public class CurrentSessionHeader
    {
        public int? PackageID { get; internal set; }
        public string LicenseName { get; internal set; }
        public string Vendor { get; internal set; }
        public string Workstation { get; internal set; }
        public int SessionID { get; internal set; }
        public DateTime? StartTime { get; internal set; }
        public double? IdleTime { get; internal set; }
        public int LicenseID { get; internal set; }
        public double? CurrentIdleTime { get; internal set; }
        public int LicenseUserID { get; internal set; }
        public string LmType { get; internal set; }
        public LicenseTypes LicenseType { get; internal set; }
        public FLEXlmDupGroup? FeatureDupGroup { get; internal set; }
        public string Version { get; internal set; }
        public int Handle { get; internal set; }
        public int ServerID { get; internal set; }
        public string ServerDescription { get; internal set; }
        public DateTime ServerRecentSuccessful { get; internal set; }
        public string ServerTimeZone { get; internal set; }
        public char ServerTokenFlexEnabled { get; internal set; }

        public override string ToString()
        {
            return $"Session ID: {SessionID}, Started (UTC): {StartTime}, Idle time: {IdleTime}, handle: {Handle}, Feature: ({LicenseID}){LicenseName}, Vendor: {Vendor}, License type: {LicenseType}, DUP: {FeatureDupGroup}, Server name: {ServerDescription} [Server type: {LmType}] UserID: {LicenseUserID}, Workstation: {Workstation} ";
        }
    }

    /// <summary>
    /// Both arguments must be non-null, since SessionID is read without a check.
    /// </summary>
    internal class CurrentSessionHeaderKeyComparer : IEqualityComparer<CurrentSessionHeader>
    {
        public bool Equals(CurrentSessionHeader x, CurrentSessionHeader y)
        {
            return x.SessionID == y.SessionID;
        }

        public int GetHashCode(CurrentSessionHeader obj)
        {
           // The session ID itself is the hash, consistent with equality on that field alone.
           return obj.SessionID;
        }
    }
}
