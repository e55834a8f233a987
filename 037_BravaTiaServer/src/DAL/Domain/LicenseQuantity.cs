/*
 * Quantity of a license valid from DateFromUTC. The range is open-ended when DateToUTC is null.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class LicenseQuantity
    {
        public virtual int ID { get; set; }
        public virtual License ParentLicense { get; set; }
        public virtual int Quantity { get; set; }
        public virtual DateTime DateFromUTC { get; set; }
        public virtual DateTime? DateToUTC { get; set; }

        public override string ToString()
        {
            // A null DateToUTC prints as an empty value inside the brackets.
            return string.Format("[ID:{0}, DateFromUTC:{1}, DateToUTC:{2}, Quantity:{3}]", ID, DateFromUTC, DateToUTC.HasValue ? DateToUTC.Value.ToString() : "", Quantity);
        }

    }
}
