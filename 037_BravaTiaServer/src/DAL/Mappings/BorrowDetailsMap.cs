/*
 * Persists license borrow actions: the workstation, the UTC action and expiration times, and links
 * to the license and the user.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	class BorrowDetailsMap : ClassMap<BorrowDetails>
	{
		public BorrowDetailsMap()
		{
			Table(Tables.JALDEREN_LOG_BORROW_ACTIONS);

			LazyLoad();

			Id(x => x.ID).GeneratedBy.Native("GEN_LOG_BORROW_ID").Column("ID");

			Map(x => x.Workstation).Column("WORKSTATION");
			Map(x => x.ActionDateUTC).Column("DATE_UTC");
			Map(x => x.ExpirationDateUTC).Column("EXPIRATION_DATE_UTC");
			
			// Only foreign keys are stored, and saves do not cascade to the license or the user.
			References(x => x.ParentLicense).Column("LICENSE_ID");
			References(x => x.ActingUser).Column("USER_ID");
		}
	}
}
