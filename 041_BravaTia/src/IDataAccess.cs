/*
 * Lets callers obtain a provider-neutral DbConnection for a given connection string.
 */
using System.Data.Common;

namespace BravaTia
{
    interface IDataAccess
    {
        DbConnection GetConnection(string connectionString);
    }
}
