/*
 * Holds one process seen on a workstation: its idle and heartbeat times, its owning user and the
 * license products it holds. Products added through AddProduct or SetProducts get their
 * ParentProcess pointed back at this object, so each product can reach its process.
 * OverUsedProducts gets no such link. Both list setters turn null into an empty list, so readers
 * can enumerate them without null checks.
 */
using System;
using System.Collections.Generic;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class AgentProcess
    {
        public const int SESSIONID_LENGTH = 10;
        private string _sessionID;
        private IList<ProcessProduct> _products = new List<ProcessProduct>();
        private IList<ProcessProduct> _overUsedproducts = new List<ProcessProduct>();

        public virtual int? ID { get; set; }
        public virtual int ProcessID { get; set; }
        public virtual string ProcessName { get; set; }
        public virtual string Workstation { get; set; }
        public virtual double IdleTime { get; set; }
        public virtual DateTime? IdleStartTimeUTC { get; set; }
        public virtual DateTime LastHeartbeatUTC { get; set; }
        public virtual UserHeader ProcessUser { get; set; }

        public virtual string SessionID
        {
            get { return _sessionID; }
            // Every assignment is passed through Truncate with SESSIONID_LENGTH (10) before it is
            // stored, and the getter returns that result rather than the raw input.
            set { _sessionID = value.Truncate(SESSIONID_LENGTH); }
        }

        public virtual IList<ProcessProduct> Products
        {
            get { return _products; }
            set { _products = value ?? new List<ProcessProduct>(); }
        }

        public virtual void AddProduct(ProcessProduct product)
        {
            product.ParentProcess = this;
            Products.Add(product);
        }

        public virtual void SetProducts(List<ProcessProduct> products)
        {
            // The caller's list is stored by reference, not copied, so later changes to it show
            // here. A null argument becomes an empty list through the setter, which keeps the loop
            // below from failing.
            Products = products;
            foreach (ProcessProduct product in Products)
                product.ParentProcess = this;
        }

        public virtual IList<ProcessProduct> OverUsedProducts
        {
            get { return _overUsedproducts; }
            set { _overUsedproducts = value ?? new List<ProcessProduct>(); }
        }

        public virtual LicenseTypes LicenseType { get; set; }

        public virtual DateTime StartTimeUTC { get; set; }
        public virtual string Vendor { get; set; }

        public override string ToString()
        {

            return string.Format("Process ID: {0}, Process Name: {1}, Windows Session ID: {2}, Vendor: {3}, Started at (UTC): {4}, Idle time: {5} seconds", ProcessID, ProcessName, SessionID, Vendor, StartTimeUTC, IdleTime);
        }

    }
}
