using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Option - the Linger parameter can override the default license linger behavior
    /// </summary>
    public class OptLingerMap : ClassMap<OptLinger>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OptLingerMap"/> class.
        /// </summary>
        public OptLingerMap()
        {
            // Each linger rule points at its option file through the plain OPT_FILE_ID value, not
            // a reference, so no file row is loaded with it.
            Table(Tables.JALDEREN_OPTION_LINGER);
            LazyLoad();
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_JALDEREN_OPTION_LINGER_ID");

            Map(x => x.OptFileId, "OPT_FILE_ID");
            Map(x => x.FeatureName, "FEATURE_NAME");
            // N_SECONDS holds the linger time for FEATURE_NAME, with the keyword name and value
            // stored beside it.
            Map(x => x.NSeconds, "N_SECONDS");
            Map(x => x.KeywordName, "KEYWORD_NAME");
            Map(x => x.KeywordValue, "KEYWORD_VALUE");
        }
    }
}
