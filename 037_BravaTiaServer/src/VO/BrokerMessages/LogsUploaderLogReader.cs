/*
 * Parses exactly as LogReaderMessage and only adds the IBaseLogsUploaderMessage interface.
 */
namespace BravaTia.Server.VO.BrokerMessages
{
    public class LogsUploaderLogReader : LogReaderMessage, IBaseLogsUploaderMessage
    { }
}
