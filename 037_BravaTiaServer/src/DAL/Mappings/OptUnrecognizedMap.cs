/*
 * Maps unrecognized option-file lines. The raw text goes to LINE, and the owning file is kept as a
 * plain OPT_FILE_ID value rather than a reference.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    public class OptUnrecognizedMap : ClassMap<OptUnrecognized>
    {
        public OptUnrecognizedMap()
        {
            Table(Tables.JALDEREN_OPTION_UNRECOGNIZED);
            LazyLoad();
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_OPTION_UNRECOGNIZED_ID");
            Map(x => x.Line, "LINE");           
            Map(x => x.OptFileId, "OPT_FILE_ID");           
        }
    }
}
