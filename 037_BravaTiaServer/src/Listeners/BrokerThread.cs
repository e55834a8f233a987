/*
 * Worker that reads stored messages for one customer's broker host and hands each body, with its
 * insertion time, to the broker handler. The handler is looked up once, in the constructor, from
 * the customer name and the first host context, so the thread data must already hold at least one
 * host when this is built.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Broker;
using System.Collections.Generic;

namespace BravaTia.Server.Listeners
{
    class BrokerThread : ThreadBase
    {
        private readonly BrokerHandler _brokerHandler;

        public BrokerThread(IThreadData threadData)
            : base(threadData)
        {
            _thread.Name = threadData.NamePrefix + "-broker";

            _brokerHandler =
                CustomerMapper.Map[_threadData.CustomerName].BrokersMgr.GetBrokerHandler(_threadData.HostsContext[0].Host);
        }


        protected override IList<PersistedMessage> ReadNextMessages()
        {
            var messages = _persistedMsgRepository.GetNextMessagesFor(_threadData.CustomerName,
               HostPortList, MaxMessagesPerQuery);
            return messages;
        }

        protected override string ProcessMessage(PersistedMessage persistedMsg, string msgBody)
        {
            return _brokerHandler.ProcessMsg(msgBody, persistedMsg.InsertDateUtc);
        }
    }
}
