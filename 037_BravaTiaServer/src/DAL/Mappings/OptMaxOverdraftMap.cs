using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Option - the MaxOverdraft parameter enables you to modify the license allocation by selecting products for which the license server can overdraft.
    /// </summary>
    public class OptMaxOverdraftMap : ClassMap<OptMaxOverdraft>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OptMaxOverdraftMap"/> class.
        /// </summary>
        public OptMaxOverdraftMap()
        {
            // Overdraft rules are stored per option file and feature, linked by the raw
            // OPT_FILE_ID value rather than a loaded reference.
            Table(Tables.JALDEREN_OPTION_MAX_OVERDRAFT);
            LazyLoad();
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_OPTION_MAX_OVERDRAFT_ID");

            Map(x => x.OptFileId, "OPT_FILE_ID");
            Map(x => x.FeatureName, "FEATURE_NAME");
            // N_LICENSES is the overdraft count allowed for FEATURE_NAME.
            Map(x => x.NLicenses, "N_LICENSES");
            Map(x => x.KeywordName, "KEYWORD_NAME");
            Map(x => x.KeywordValue, "KEYWORD_VALUE");
        }
    }
}
