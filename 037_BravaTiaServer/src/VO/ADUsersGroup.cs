/*
 * Pairs a group name with the user names that belong to it.
 */
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    internal class ADUsersGroup
    {
        public string Name;
        public List<string> Users;
    }
}
