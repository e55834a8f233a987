using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Option - the RESERVED keyword allows the license administrator to reserve licenses for a particular user
    /// </summary>
    public class OptReservedMap : ClassMap<OptReserved>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OptReservedMap"/> class.
        /// </summary>
        public OptReservedMap()
        {
            // Reservations hold licenses of one feature for one entity; the option file is linked
            // by the raw OPT_FILE_ID value.
            Table(Tables.JALDEREN_OPTION_RESERVED);
            LazyLoad();
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_OPT_RESERVED");

            Map(x => x.OptFileId, "OPT_FILE_ID");
            Map(x => x.FeatureName, "FEATURE_NAME");
            // NUM_LIC licenses are set aside for the entity named by ENTITY_TYPE and ENTITY_ID.
            Map(x => x.NumLic, "NUM_LIC");
            Map(x => x.EntityType, "ENTITY_TYPE");
            Map(x => x.EntityId, "ENTITY_ID");
            Map(x => x.KeywordName, "KEYWORD_NAME");
            Map(x => x.KeywordValue, "KEYWORD_VALUE");
        }
    }
}
