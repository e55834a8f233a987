/*
 * Pairs a broker queue type with two blocking collections: port messages for requests and strings
 * for responses.
 */
using BravaTia.Server.Enums;
using BravaTia.Server.VO.BrokerMessages;
using System.Collections.Concurrent;

namespace BravaTia.Server.VO
{
    public class RequestResponseQueue
    {
        public BrokerQueueTypes QueueType { get; set; }
        public BlockingCollection<BaseBrokerPortMessage> RequestQueue { get; set; }
        public BlockingCollection<string> ResponseQueue { get; set; }
    }    
}
