/*
 * Wraps a stored LicenseProcurement as a Procurement and keeps its database ID. The constructor
 * maps the persisted columns onto the procurement properties. Clone rebuilds a copy from the base
 * clone and carries the ID over.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic.Licenses
{
    public class PersistedProcurement : Procurement
    {
        //For cloning only
        private PersistedProcurement() { }

        /// <summary>
        /// Most names match one to one. The exceptions are Issued, which becomes IssuingDate, and
        /// Sign, which becomes Signature.
        /// </summary>
        public PersistedProcurement(LicenseProcurement proc)
        {
            //persisted Id
            Id = proc.ID;

            //LM API procurement properties
            AssetInfo = proc.AssetInfo;
            Borrow = proc.Borrow;
            DistInfo = proc.DistInfo;
            ExpirationDate = proc.ExpirationDate;
            Issuer = proc.Issuer;
            IssuingDate = proc.Issued;
            Notice = proc.Notice;
            Overdraft = proc.Overdraft;
            Policy = proc.Policy;
            Quantity = proc.Quantity;
            Sign2 = proc.Sign2;
            Signature = proc.Sign;
            SN = proc.SN;
            StartDate = proc.StartDate;
            Status = proc.Status;
            UserInfo = proc.UserInfo;
            VendorInfo = proc.VendorInfo;
            ComponentsInfo = proc.ComponentsInfo;
        }

        /// <summary>
        /// The ID is nullable and is copied as is by Clone.
        /// </summary>
        public int? Id
        {
            get;
            set;
        }

        public override object Clone()
        {
            // The base clone returns a plain Procurement. Init copies its values into a new
            // PersistedProcurement, so the result keeps the derived type.
            Procurement basePersistedProc = (Procurement) base.Clone();

            PersistedProcurement pp = new PersistedProcurement();
            pp.Init(basePersistedProc);
            pp.Id = Id;

            return pp;
        }
    }
}
