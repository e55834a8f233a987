/*
 * Persists a user's display settings: date format, locale, time zone, number format and paging.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	class UserSettingsMap : ClassMap<UserSettings>
	{
		public UserSettingsMap()
		{
			Table(Tables.JALDEREN_USER_SETTINGS);

			LazyLoad();
			
			// The key column defaults to the property name ID.
			Id(x => x.ID).GeneratedBy.Native("GEN_USER_SETTINGS_ID");

			Map(x => x.DateFormat).Column("DATE_FORMAT");
			Map(x => x.Locale).Column("LOCALE");
			Map(x => x.TimeZone).Column("TIME_ZONE");
            Map(x => x.DecimalSymbol).Column("DECIMAL_SYMBOL");
            Map(x => x.ThousandsSeparator).Column("THOUSANDS_SEPARATOR");
            Map(x => x.RecordsPerPage).Column("RECORDS_PER_PAGE");
			Map(x => x.AutoFit).Column("AUTOFIT");

			// Owner is fetched by join. A missing user throws, and saves do not cascade to it.
			References(x => x.Owner).Column("USER_ID").Fetch.Join().NotFound.Exception().Cascade.None();
		}
	}
}
