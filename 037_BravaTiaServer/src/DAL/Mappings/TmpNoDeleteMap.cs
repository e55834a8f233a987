using FluentNHibernate.Mapping;

namespace BravaTia.Server.DAL.Mappings
{
	/// <summary>
	/// Mapping for TmpNoDelete table
	/// </summary>
	public class TmpNoDeleteMap : ClassMap<TmpNoDelete>
	{
		/// <summary>
		/// Mapping of TmpNoDelete table
		/// </summary>
		public TmpNoDeleteMap()
		{
			Table(Tables.JALDEREN_TMP_NO_DELETE);
			LazyLoad();
			// The process name is the assigned key, so each process has at most one row.
			Id(x => x.ProcessName).Column("PROCESS_NAME").GeneratedBy.Assigned();
			Map(x => x.RecordId).Column("RECORD_ID");
		}
	}
}
