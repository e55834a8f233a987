/*
 * Maps single agent procedure steps: active flag, ordinal, script info and three enum-typed
 * columns.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    internal class AgentStepMap : ClassMap<AgentStep>
    {
        public AgentStepMap()
        {
            Table(Tables.JALDEREN_AGENT_STEP);

            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_AGENT_STEP_ID").Column("ID");

            Map(x => x.Active).Column("IS_ACTIVE");            
            // Kind, Prereq and RunScriptAt go through CustomType enum mappings. Changing the
            // members of those enums can change how stored rows are read.
            Map(x => x.Kind).Column("KIND").CustomType<Domain.AgentStepKind>();
            Map(x => x.Ordinal).Column("ORDINAL");            
            Map(x => x.ScriptInfo).Column("SCRIPT_INFO");
            Map(x => x.Prereq).Column("PREREQ").CustomType<Domain.AgentStepPrereq>();
            Map(x => x.RunScriptAt).Column("RUN_AT").CustomType<BravaTia.Shared.Enums.AgentScriptRunAt>();
        }        
    }
}
