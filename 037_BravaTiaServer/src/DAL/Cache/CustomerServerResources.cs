/*
 * Loads the resources whose names start with "server_" for one customer on the first Get call and
 * keeps the list for later calls. The same list instance is returned every time after that.
 */
using System.Collections.Generic;
using log4net;
using NHibernate;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.ACL.Repositories;

namespace BravaTia.Server.DAL.Cache
{
    public class CustomerServerResources
    {
        private IList<Resource> _serverResources;
        private string _customerName;

        public CustomerServerResources(string customerName)
        {
            _customerName = customerName;
        }

        public IList<Resource> Get()
        {
            // If the repository returns null, the field stays null and the query runs again on the
            // next call.
            if(_serverResources == null)
            {
                ResourceRepository resourceRepository = new ResourceRepository(_customerName);
                _serverResources = resourceRepository.GetResourcesStartingWith("server_");
            }
            return _serverResources;
        }
    }
}
