/*
 * Pairs a server ID with an optional date until which its licenses are valid.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class LicenseServerLicenseValidUntil
    {
        public virtual int ID { get; set; }
        public virtual DateTime? ValidUntil { get; set; }

    }
}
