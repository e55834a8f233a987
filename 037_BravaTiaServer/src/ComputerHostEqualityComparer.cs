/*
 * Lets hashed collections and LINQ set operations treat Computer records as equal when their
 * Hostname matches ignoring case under the invariant culture. A null Computer hashes to 0.
 */
using System.Collections.Generic;
using System;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server {

    public class ComputerHostEqualityComparer : IEqualityComparer<Computer>
    {
        public bool Equals(Computer x, Computer y)
        {
            return String.Equals(x.Hostname, y.Hostname, StringComparison.InvariantCultureIgnoreCase);
        }

        public int GetHashCode(Computer obj)
        {
            if (obj != null)
            {
                return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.Hostname);
            }
            return 0;
        }

    }
}
