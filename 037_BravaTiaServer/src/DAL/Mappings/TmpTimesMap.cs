using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	/// <summary>
	/// Mapping for TmpTimes table
	/// </summary>
	public class TmpTimesMap : ClassMap<TmpTimes>
	{
		/// <summary>
		/// Mapping of TmpTimes table
		/// </summary>
		public TmpTimesMap()
		{
			// The table name is written literally here rather than taken from Tables.
			Table("jalderen_tmp_times");
			LazyLoad();
			// IDs are assigned by the caller, not generated.
			Id(x => x.ID).GeneratedBy.Assigned();
			Map(x => x.StartUTC).Column("START_UTC");
			Map(x => x.EndUTC).Column("END_UTC");
			Map(x => x.TotalCount).Column("TOTAL_COUNT");
		}
	}
}
