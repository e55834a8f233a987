/*
 * Extension helpers over the customer mapper and the session producer. GetUserHeaderCache passes
 * the mapper to UserHeaderCache.Create. GetDatabaseType maps the producer's DBType string onto the
 * DatabaseType enum, and IsCaseSensitive decides from that enum. Each helper throws
 * ArgumentNullException on a null receiver, which is possible because extension methods can be
 * invoked on null.
 */
using NHibernate;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Utils;
using SeltaNo.DbCore;
using System;

namespace BravaTia.Server.Logic
{
    public static class LogicExtensions
    {
        internal static UserHeaderCache GetUserHeaderCache(this CustomerMapper customerMapper)
        {
            if (customerMapper == null) 
            {
                throw new ArgumentNullException("customerMapper");
            }

            return UserHeaderCache.Create(customerMapper);
        }

        internal static DatabaseType GetDatabaseType(this ISessionProducer sessionProducer)
        {
            if (sessionProducer == null)
            {
                throw new ArgumentNullException("sessionProducer");
            }

            // A string switch compares exactly and case-sensitively, so a value such as "sqlite"
            // falls to the default case and throws.
            switch (sessionProducer.DBType)
            {
                case "Firebird":
                    {
                        return DatabaseType.Firebird;
                    }

                case "SQLEXPRESS":
                // The three SQL Server connection variants all map to a single DatabaseType.
                case "SqlServer_WinAuth":
                case "SqlServer_SQLServerAuth":
                    {
                        return DatabaseType.SqlServer;
                    }

                case "MySql":
                    {
                        return DatabaseType.MySql;
                    }

                case "Oracle":
                    {
                        return DatabaseType.Oracle;
                    }

                case "SQLite":
                    {
                        return DatabaseType.SQLite;
                    }

                default:
                    throw new ArgumentOutOfRangeException("DBType", sessionProducer.DBType, "Unknown database type");
            }
        }

        internal static bool IsCaseSensitive(this ISessionProducer sessionProducer)
        {
            if (sessionProducer == null)
            {
                throw new ArgumentNullException("sessionProducer");
            }

            DatabaseType databaseType = sessionProducer.GetDatabaseType();
            // Only SqlServer and Firebird return true; an unknown DBType throws from
            // GetDatabaseType instead of returning false.
            if (databaseType == DatabaseType.SqlServer || databaseType == DatabaseType.Firebird)
            {
                return true;
            }

            return false;
        }
    }
}
