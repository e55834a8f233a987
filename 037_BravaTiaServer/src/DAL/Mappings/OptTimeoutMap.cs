using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Option - the Timeout option enables the license manager administrator to override default license timeout for a specific feature
    /// </summary>
    public class OptTimeoutMap : ClassMap<OptTimeout>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OptTimeoutMap"/> class.
        /// </summary>
        public OptTimeoutMap()
        {
            // Timeout overrides are stored per option file and feature, linked by raw id so no
            // file row is fetched.
            Table(Tables.JALDEREN_OPTION_TIMEOUT);
            LazyLoad();
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_JALDEREN_OPTION_TIMEOUT_ID");

            Map(x => x.OptFileId, "OPT_FILE_ID");
            Map(x => x.FeatureName, "FEATURE_NAME");
            // N_SECONDS replaces the default timeout for FEATURE_NAME.
            Map(x => x.NSeconds, "N_SECONDS");
            Map(x => x.KeywordName, "KEYWORD_NAME");
            Map(x => x.KeywordValue, "KEYWORD_VALUE");
        }
    }
}
