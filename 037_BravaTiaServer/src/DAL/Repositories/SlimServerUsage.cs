/*
 * Holds a usage start time, a server name and an optional port as settable properties.
 */
using System;

namespace BravaTia.Server.DAL.Repositories
{
    public class SlimServerUsage
    {
        public DateTime StartTime { get; set; }
        public string ServerName { get; set; }
        public int? ServerPort { get; set; }

        public SlimServerUsage()
        {
        }
    }

}
