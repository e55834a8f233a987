/*
 * Treats two LicenseInUseHS objects as equal when their nullable IDs are equal, for hashing
 * collections and LINQ set operations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic
{
    /// <summary>
    /// Compares LicensesInUseHS by ID
    /// </summary>
    internal class UsedLicenseIdComparer : IEqualityComparer<LicenseInUseHS>
    {
        public bool Equals(LicenseInUseHS x, LicenseInUseHS y)
        {
            // Both arguments must be non-null; two objects whose IDs are both null compare equal.
            return x.ID == y.ID;
        }

        public Int32 GetHashCode(LicenseInUseHS obj)
        {
            // Requires ID to have a value, since reading Value of an empty nullable throws
            // InvalidOperationException.
            return obj.ID.Value;
        }    
    }
}
