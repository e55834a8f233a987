/*
 * Holds one denial record by plain numeric IDs rather than entity references: denial, user and
 * server IDs, workstation, feature, vendor, license count, license manager name, and two separate
 * UTC times.
 */
using System;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Shared;
using NHibernate;

namespace BravaTia.Server.DAL.Domain
{
	public class PendingDenial
	{
        public virtual int ID { get; set; }

		public virtual int DenialID { get; set; }
		
		public virtual DateTime DateUTC { get; set; }

		public virtual int UserID { get; set; }

		public virtual string Workstation { get; set; }

		public virtual string FeatureName { get; set; }

		public virtual string Vendor { get; set; }
		
		public virtual int ServerID { get; set; }

		public virtual int NumOfLicenses { get; set; }

		public virtual string LicenseManager {get;set;}

		public virtual DateTime DenialDateUTC { get; set; }

		public PendingDenial()
		{
		}
	}
}
