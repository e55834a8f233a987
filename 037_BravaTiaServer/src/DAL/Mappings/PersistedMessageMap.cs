/*
 * Maps stored messages from LicenseMeter. Each row holds the sender's customer, server and port,
 * the message type and status, timestamps, and the body, with flags saying whether the body is
 * multipart or zipped.
 */
using FluentNHibernate.Mapping;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Сообщения, полученные с LicenseMeter
    /// </summary>
    class PersistedMessageMap : ClassMap<Domain.PersistedMessage>
    {
        public PersistedMessageMap()
        {
            Table(Tables.JALDEREN_PERSISTED_MESSAGE);
            // Proxies are disabled for this class, so references to a message load the real
            // object.
            Not.LazyLoad();
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_PERSISTED_MESSAGE_ID");

            Map(x => x.CustomerName, "CUSTOMER_NAME");
            Map(x => x.LMServer, "LM_SERVER");
            Map(x => x.Port, "PORT");
            Map(x => x.MsgType, "MSG_TYPE");
            Map(x => x.MsgLmLocalTime, "REQ_LM_LOCAL_TIME")
                .Not.Nullable();

            Map(x => x.IsMultiPart, "IS_MULTIPART");
            Map(x => x.IsZipped, "IS_ZIPPED");
            // A length of int.MaxValue lets the generated schema and parameters hold very large
            // bodies instead of using the default string length.
            Map(x => x.MsgBody)
                .Column("MSG_BODY")
                .Length(int.MaxValue);               

            Map(x => x.MsgStatus, "MSG_STATUS");
            Map(x => x.InsertDateUtc, "INSERT_TIME_UTC");
        }
    }
}
