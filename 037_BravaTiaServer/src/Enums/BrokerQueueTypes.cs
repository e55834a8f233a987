/*
 * Separate broker queues: port status, log uploads, and all other broker messages.
 */
namespace BravaTia.Server.Enums
{
    public enum BrokerQueueTypes
    {
        PortStatusQueue,
        LogsUploaderQueue,
        OtherBrokerMessagesQueue
    }
}
