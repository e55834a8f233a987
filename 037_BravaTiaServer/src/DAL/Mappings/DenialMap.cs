using System;
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Mappings
{
	/// <summary>
	/// Maps licence denials with precomputed UTC time buckets for grouping.
	/// </summary>
	class DenialMap : ClassMap<Denial>
	{
		public DenialMap()
		{
			// Importing these types lets HQL construct them by short name in select new queries
			// for grouped results.
			ImportType<DenialsGroupBy>();
			ImportType<DenialsGroupByDate>();

			Table(Tables.JALDEREN_DENIALS);
			LazyLoad();

			Id(x => x.DenialID, "ID").GeneratedBy.Native("GEN_JALDEREN_DENIALS_ID");
			Map(x => x.ActionTimeUtc, "DATE_UTC");
			// Hour, week, month and hour-in-day buckets are stored columns, so they must be filled
			// when a denial is written; they are not derived on read.
			Map(x => x.DenialHourDateUTC, "DENIAL_HOUR_UTC");
			Map(x => x.DenialWeekDateUTC, "DENIAL_WEEK_UTC");
			Map(x => x.DenialMonthDateUTC, "DENIAL_MONTH_UTC");
			Map(x => x.DenialHourInDayUTC, "DENIAL_HOUR_IN_DAY_UTC");
			Map(x => x.DenialErrorMsg, "ERR_MESSAGE");
			Map(x => x.DenialMajorErr, "MAJOR_ERR");
			Map(x => x.DenialMinorErr, "MINOR_ERR");
			// Category and status are stored through their enum types.
			Map(x => x.DenialCategory, "CATEGORY").CustomType<DenialCategory>();
			Map(x => x.Status, "STATUS").CustomType<DenialStatus>();

			Map(x => x.SeriesNo, "SERIES_NO");
			Map(x => x.WorkstationName, "WORKSTATION");
			Map(x => x.NumOfLicenses, "NUM_OF_LICENSES");

			Map(x => x.LMHostName, "HOST_NAME");
			Map(x => x.LMPortNumber, "HOST_PORT");

			Map(x => x.FeatureName, "FEATURE_NAME");
			Map(x => x.Vendor, "VENDOR");
			Map(x => x.Version, "VERSION");
			Map(x => x.LicenseType, "LICENSE_TYPE");
			Map(x => x.AdditionalKey, "ADDITIONAL_KEY");

			// User, group and server are join-fetched; a dangling id throws, and saving a denial
			// never saves them. The group is the exception: a user without a default group carries
			// the placeholder group ID 0 (no such row), read as no group (as UserMap's DefaultGroup).
			References(x => x.DenialUser, "USER_ID").LazyLoad(Laziness.Proxy).Fetch.Join().NotFound.Exception().Cascade.None();
			References(x => x.DenialUserGroup, "GROUP_ID").LazyLoad(Laziness.Proxy).Fetch.Join().NotFound.Ignore().Cascade.None();
			References(x => x.LicenseServer, "SERVER_ID").LazyLoad(Laziness.Proxy).Fetch.Join().NotFound.Exception().Cascade.None();
		}
	}
}
