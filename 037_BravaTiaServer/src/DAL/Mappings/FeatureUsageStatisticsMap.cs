/*
 * Maps FeatureUsageStatistics rows to the JALDEREN_FEATURE_USAGE_STATISTICS table through
 * FluentNHibernate. Each row records a vendor feature's usage counts (in use, reserved, total) at
 * a point in time and links to a license server through LIC_SERVER_ID.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	/// <summary>
	/// Mapping for FeatureUsageStatistics table
	/// </summary>
	public class FeatureUsageStatisticsMap : ClassMap<FeatureUsageStatistics>
	{
		/// <summary>
		/// Mapping of FeatureUsageStatistics table
		/// </summary>
		public FeatureUsageStatisticsMap()
		{
			Table(Tables.JALDEREN_FEATURE_USAGE_STATISTICS);
			// Marks the class as proxyable, so references to this entity can be loaded only when
			// first accessed.
			LazyLoad();
			// IDs come from the native generator named GEN_JALDEREN_FEATURE_USAGE_STATS_ID.
			Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_FEATURE_USAGE_STATS_ID").Column("ID");
			Map(x => x.Vendor).Column("VENDOR").Not.Nullable();
			Map(x => x.FeatureName).Column("FEATURE_NAME").Not.Nullable();
			// Version and AdditionalKey are the only optional value columns; every other mapped
			// value must be set before saving.
			Map(x => x.Version).Column("VERSION");
			Map(x => x.LicenseType).Column("LICENSE_TYPE").Not.Nullable();
			Map(x => x.ExecutionTimeUtc).Column("EXECUTION_TIME_UTC").Not.Nullable();
			Map(x => x.OutputTimeUtc).Column("OUTPUT_TIME_UTC").Not.Nullable();
			Map(x => x.InUse).Column("IN_USE").Not.Nullable();
			Map(x => x.Reserved).Column("RESERVED").Not.Nullable();
			Map(x => x.Total).Column("TOTAL").Not.Nullable();
			Map(x => x.AdditionalKey).Column("ADDITIONAL_KEY");
			// Many-to-one reference with no cascade, so the license server must already be saved
			// before this row.
			References(x => x.LicenseServer).Column("LIC_SERVER_ID");
		}
	}
}
