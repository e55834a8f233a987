/*
 * Maps commands queued for a broker host: command and result enums, request time, vendor and a
 * text payload.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.Mappings
{
    public class BrokerLmCommandsMap : ClassMap<BrokerLmCommands>
    {
        public BrokerLmCommandsMap()
        {
            Table(Tables.BROKER_LM_COMMANDS);

            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_BROKER_LM_COMMANDS_ID").Column("ID");

            Map(x => x.Command).Column("COMMAND").CustomType<BrokerCommands>();
            Map(x => x.RequestTime).Column("REQUEST_TIME");
            Map(x => x.ExecutionResult).Column("EXECUTION_RESULT").CustomType<BrokerCommandExecutionStatus>();
            Map(x => x.Vendor).Column("VENDOR").Length(100);
            // StringClob with nvarchar(max) lets the payload exceed normal string column lengths.
            // nvarchar(max) is SQL Server syntax when the schema is generated.
            Map(x => x.CommandData).Column("COMMAND_DATA").CustomType("StringClob").CustomSqlType("nvarchar(max)");

            // HOST_ID uses default reference settings, with no explicit fetch or cascade.
            References(x => x.ParentHost).Column("HOST_ID");
        }        
    }
}
