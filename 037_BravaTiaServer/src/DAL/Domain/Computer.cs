/*
 * Persisted workstation with a host name, an IP, its groups and its active agent users.
 * ComputerGroups starts as an empty list, while ActiveAgentUsers stays null until assigned.
 */
using System;
using System.Collections.Generic;

namespace BravaTia.Server.DAL.Domain
{
    public class Computer
    {
        private static readonly TimeSpan Interval = new TimeSpan(0, 5, 0);

        public virtual IList<Group> ComputerGroups { get; set; } = new List<Group>();

        #region Constructors
        public Computer()
        {

        }

        public Computer(int iID, string hostName, string strIP)
        {
            ID = iID;
            // Only this constructor lowercases the host name. Values set through the Hostname
            // property are stored as given.
            Hostname = hostName.ToLower();
            IP = strIP;
        }

        #endregion Constructors

        #region Properties

        public virtual int? ID { get; set; }

        public virtual string Hostname { get; set; }

        public virtual string IP { get; set; }

        public virtual IList<ActiveAgentUser> ActiveAgentUsers { get; set; }

        #endregion Properties

    }
}
