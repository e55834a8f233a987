namespace BravaTia.Server.VO.BrokerMessages
{
    /// <summary>
    /// Marks the broker messages of an offline logs upload (start, keep-alive, log reader, end).
    /// </summary>
    public interface IBaseLogsUploaderMessage
    {
    }
}
