/*
 * Records one closing of a process on a workstation: who closed it, when in UTC, why, and the
 * document, server, family and vendor involved.
 */
using System;
using BravaTia.Server.DAL.Domain.TokenFlex;
using BravaTia.Shared.Public;

namespace BravaTia.Server.DAL.Domain
{
    public class Closure
    {
        public const int PRODUCTSLIST_LENGTH = 100;
        private string _productsList;

        public virtual int? ID { get; set; }
        public virtual string Workstation { get; set; }
        public virtual int ProcessID { get; set; }
        public virtual string ProcessName { get; set; }

        public virtual string ProductsList
        {
            get { return _productsList; }
            // Every assignment is passed through Truncate with PRODUCTSLIST_LENGTH (100) before it
            // is stored.
            set { _productsList = value.Truncate(PRODUCTSLIST_LENGTH);  }
        }
        public virtual DateTime ClosingTimeUTC { get; set; }
        public virtual User ClosingUser { get; set; }
        public virtual string Reason { get; set; }
        public virtual string DocumentName { get; set; }
        public virtual string ServerName { get; set; }
        public virtual TFlexFamily Family { get; set; }
        public virtual string Vendor { get; set; }
    }
}
