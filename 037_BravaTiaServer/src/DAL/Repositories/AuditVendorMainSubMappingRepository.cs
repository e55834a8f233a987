/*
 * Loads every main-to-sub vendor mapping row from one customer's database inside a read
 * transaction that is never committed. On any exception it logs a message without the exception
 * details and returns null. Callers therefore get either a list, which may be empty, or null.
 */
using System.Collections.Generic;
using NHibernate;
using log4net;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories
{ 
    internal class AuditVendorMainSubMappingRepository : IAuditVendorMainSubMappingRepository
    {
        private static readonly ILog _logger = log4net.LogManager.GetLogger(typeof(AuditVendorMainSubMappingRepository));

        /// <summary>
        /// The constructor replaces this default with its argument, even when that argument is
        /// null.
        /// </summary>
        private string _customerName = "none";

        public AuditVendorMainSubMappingRepository(string customerName)
        {
            _customerName = customerName;
        }
        
        /// <summary>
        /// Gets all mapping
        /// </summary>
        public IList<AuditVendorMainSubMapping> GetAll()
        {
            IList<AuditVendorMainSubMapping> mappingList = null;
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (ITransaction tx = session.BeginTransaction())
                {
                    AuditVendorMainSubMapping vendorMapping = null;
                    try
                    {
                        mappingList = session.QueryOver<AuditVendorMainSubMapping>(() => vendorMapping).List();
                    }
                    catch (System.Exception)
                    {
                        _logger.ErrorFormat("Failed getting list of main-sub vendor mapping");
                    }
                }
            }

            return mappingList;
        }
    }
}
