/*
 * Persists a data cleanup run: its type, record counts, process and user UTC time windows, and
 * creation sources as a string.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class DataCleanupMap : ClassMap<DataCleanup>
	{
		public DataCleanupMap()
		{
			Table(Tables.JALDEREN_DATA_CLEANUP);

			LazyLoad();

			Id(x => x.ID).GeneratedBy.Native("GEN_DATA_CLEANUP_ID").Column("ID");

			Map(x => x.CleanupType).Column("CLEANUP_TYPE");
			// Property and column names differ here: TotalRecords is stored in MAX_RECORDS.
			Map(x => x.TotalRecords).Column("MAX_RECORDS");
			Map(x => x.NumberOfRecordsHandled).Column("NUM_OF_REC_HANDLED");
			Map(x => x.StartTime).Column("START_TIME_UTC");
			Map(x => x.EndTime).Column("END_TIME_UTC");
			Map(x => x.UserStartTime).Column("USER_START_TIME_UTC");
			Map(x => x.UserEndTime).Column("USER_END_TIME_UTC");
			Map(x => x.ProcessCurrentEndTime).Column("PROCESS_CURRENT_END_TIME_UTC");
			Map(x => x.ProcessName).Column("PROCESS_NAME");
			Map(x => x.ProcessDescription).Column("PROCESS_DESCRIPTION");
			// Sources are persisted as a single string property, not as a mapped collection.
			Map(x => x.CreationSourcesString).Column("CREATION_SOURCES");

		}
	}
}
