/*
 * Maintains one customer's Vendor table, with lookups by name. Add and GetVendor have overloads
 * that take a caller's session, and the session-opening overloads reuse them.
 * VerifyVendorExistence inserts a vendor that is not stored yet. When that vendor is ARCGIS, it
 * also changes a setting in the customer's configuration.
 */
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic;
using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using System.Linq;
using log4net;

namespace BravaTia.Server.DAL.Repositories
{
    public class VendorsRepository
    {
        #region members

        private static readonly ILog _logger = LogManager.GetLogger(typeof(VendorsRepository));
        /// <summary>
        /// Static, so one lock is shared by every instance and every customer in the process.
        /// </summary>
        static object vendorsLocker = new object();
        private static readonly string ARCGIS_VENDOR_NAME = "ARCGIS";
        public static readonly string AUTOCAD_VENDOR_NAME = "adskflex";
        public string CustomerName;

        #endregion

        #region constructor(s)
        public VendorsRepository(string custName)
        {
            CustomerName = custName;
        }

        #endregion

        #region methods

        /// <summary>
        /// Saves in the caller's session without committing; the other Add wraps this call in its
        /// own transaction.
        /// </summary>
        public void Add(ISession session, Vendor vendor)
        {
            session.Save(vendor);
        }

        public void Add(Vendor vendor)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                Add(session, vendor);

                transaction.Commit();
            }
        }


        public void Update(Vendor vendor)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                session.Update(vendor);

                transaction.Commit();
            }
        }

        public void Remove(Vendor vendor)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                session.Delete(vendor);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Loads every vendor within one session and returns the list after the session closes.
        /// </summary>
        public IList<Vendor> GetAll()
        {
            IList<Vendor> vendors = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                vendors = session.QueryOver<Vendor>().List();
            }
            return vendors;
        }

        public Vendor GetVendor(string vendorName)
        {
            Vendor vendor = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                vendor = GetVendor(session, vendorName);
            }
            return vendor;
        }

        /// <summary>
        /// Matches Name by equality and returns null when no vendor has that name.
        /// </summary>
        public Vendor GetVendor(ISession session, string vendorName)
        {

            return session.QueryOver<Vendor>()
                        .Where(c => c.Name == vendorName)
                        .SingleOrDefault();
        }


        public void VerifyVendorExistence(string vendorName, ISession session)
        {
            // The lookup and the insert run in separate sessions, so the lock is what stops two
            // threads of this process from both adding the same name.
            lock (vendorsLocker)
            {
                Vendor curVendor = GetVendor(vendorName);
                if (curVendor == null)
                {
                    _logger.Info(String.Format("Vendor {0} does not exist. Adding to table", vendorName));
                    curVendor = new Vendor();
                    curVendor.Name = vendorName;
                    Add(curVendor);

                    // The check is a case-sensitive comparison with ARCGIS. It runs only when the
                    // vendor was just added, so an existing vendor never changes the setting.
                    if (curVendor.Name == ARCGIS_VENDOR_NAME)
                    {
                        CustomerMapper.Map[this.CustomerName].Config.SetValue("agent_hide_set_arcgis_level", "False", null);
                    }
                }
            }
        }


        #endregion
    }
}
