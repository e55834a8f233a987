/*
 * Writes only the Username column for a User; ID is explicitly ignored.
 */
using CsvHelper.Configuration;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.Logic.Export.Csv.Mapping
{
    internal class UserMap : ClassMap<User>
    {
        public UserMap()
        {
            Map(m => m.ID).Ignore();
            Map(m => m.Username);
        }
    }
}
