/*
 * Records one borrow action: the workstation, the acting user, UTC action and expiration times,
 * the parent license, and the borrowed feature's name and version.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
	public class BorrowDetails
	{
        public virtual int ID { get; set; }

		public virtual string Workstation { get; set; }

		public virtual User ActingUser { get; set; }

		public virtual DateTime ActionDateUTC { get; set; }

		public virtual DateTime ExpirationDateUTC { get; set; }

		public virtual License ParentLicense { get; set; }

		public virtual string FeatureName { get; set; }

		public virtual string FeatureVersion { get; set; }

		public BorrowDetails()
		{
		}
	}
}
