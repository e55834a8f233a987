/*
 * Maps PersistedMessage to a table whose name is passed through PreV3200Action.TableCase.
 * Instances load eagerly and get a native generated ID.
 */
using System;
using FluentNHibernate.Mapping;

namespace BravaTia.Actions
{
    public class PersistedMessageMap : ClassMap<PersistedMessage>
    {
        public PersistedMessageMap()
        {
            Table(PreV3200Action.TableCase("JALDEREN_PERSISTED_MESSAGE"));
            // Loads entities directly instead of through lazy proxies.
            Not.LazyLoad();

            // Native lets the dialect pick identity or sequence generation, and this name is used
            // as the sequence where sequences apply.
            Id(x => x.ID).GeneratedBy.Native("GEN_PERSISTED_MESSAGE_ID");
            Map(x => x.CustomerName, "CUSTOMER_NAME");
            Map(x => x.LMServer, "LM_SERVER");
            Map(x => x.Port, "PORT");
            Map(x => x.MsgType, "MSG_TYPE");
            Map(x => x.MsgLmLocalTime, "REQ_LM_LOCAL_TIME").Not.Nullable();
            Map(x => x.IsMultiPart, "IS_MULTIPART");
            Map(x => x.IsZipped, "IS_ZIPPED");
            // A maximum length makes NHibernate treat the body as a large-object column rather
            // than a bounded string.
            Map(x => x.MsgBody).Column("MSG_BODY").Length(Int32.MaxValue);
            Map(x => x.MsgStatus, "MSG_STATUS");
            Map(x => x.InsertDateUtc, "INSERT_TIME_UTC");
        }
    }
}
