using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Option - the MaxBorrowHours parameter specifies the maximum borrowing period
    /// </summary>
    public class OptMaxBorrowHoursMap : ClassMap<OptMaxBorrowHours>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OptMaxBorrowHoursMap"/> class.
        /// </summary>
        public OptMaxBorrowHoursMap()
        {
            // Borrow limits are kept per option file and feature; OPT_FILE_ID is a raw id column,
            // so nothing checks that the file exists.
            Table(Tables.JALDEREN_OPTION_MAX_BORROW_HOURS);
            LazyLoad();
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_OPTION_MAX_BORROW_HOURS");

            Map(x => x.OptFileId, "OPT_FILE_ID");
            Map(x => x.FeatureName, "FEATURE_NAME");
            // N_HOURS is the longest borrow period allowed for the feature.
            Map(x => x.NHours, "N_HOURS");
            Map(x => x.KeywordName, "KEYWORD_NAME");
            Map(x => x.KeywordValue, "KEYWORD_VALUE");
        }
    }
}
