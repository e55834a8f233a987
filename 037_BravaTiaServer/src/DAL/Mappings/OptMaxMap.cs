using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Option - the MAX feature parameter specifies a maximum number of licenses for a feature.
    /// </summary>
    public class OptMaxMap : ClassMap<OptMax>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OptMaxMap"/> class.
        /// </summary>
        public OptMaxMap()
        {
            // A MAX rule caps licenses for one feature and one entity; the option file is linked
            // by raw id only.
            Table(Tables.JALDEREN_OPTION_MAX);
            LazyLoad();
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_JALDEREN_OPTION_MAX_ID");

            Map(x => x.OptFileId, "OPT_FILE_ID");
            Map(x => x.FeatureName, "FEATURE_NAME");
            // NUM_LIC is the cap, applied to the entity given by ENTITY_TYPE and ENTITY_ID
            // together.
            Map(x => x.NumLic, "NUM_LIC");
            Map(x => x.EntityType, "ENTITY_TYPE");
            Map(x => x.EntityId, "ENTITY_ID");
            Map(x => x.KeywordName, "KEYWORD_NAME");
            Map(x => x.KeywordValue, "KEYWORD_VALUE");
        }
    }
}
