/*
 * Maps agent procedure templates with an enabled flag and a name. Two child collections are loaded
 * eagerly: processes keyed by AGNT_PROC_TMPLT_ID and steps keyed by TEMPLATE_ID.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    internal class AgentProcedureTemplateMap : ClassMap<AgentProcedureTemplate>
    {
        public AgentProcedureTemplateMap()
        {
            Table(Tables.JALDEREN_AGENT_PROCEDURE_TEMPLATE);

            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_AGENT_PROCEDURE_TMPL_ID").Column("ID");
            
            Map(x => x.Enabled).Column("IS_ENABLED");            
            Map(x => x.Name).Column("NAME");            

            // The bag is inverse, so the process side owns the foreign key and adding to this bag
            // alone writes no link. No cascade is set.
            HasMany(x => x.Processes).
                AsBag().
                KeyColumn("AGNT_PROC_TMPLT_ID").
                Inverse().
                Not.
                LazyLoad();
            
            // Steps are not inverse and cascade all-delete-orphan: saving the template saves its
            // steps, and a step removed from the bag is deleted.
            HasMany(x => x.Steps).
                AsBag().
                KeyColumn("TEMPLATE_ID").
                Not.
                LazyLoad().
                Cascade.AllDeleteOrphan();
         }        
    }
}
