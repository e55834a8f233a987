/*
 * Worker for one license-manager configuration server that runs the persisted-message loop through
 * an LMHandler. The thread starts only once the handler reports Ready, so it may start during
 * construction or later when HandlerReady fires.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using System.Collections.Generic;

namespace BravaTia.Server.Listeners
{
    class LMThread : ThreadBase
    {
        private readonly LMHandler _lmHandler;

        public LMThread(IThreadData threadData, LMHandler lmHandler)
            : base(threadData)
        {
            _lmHandler = lmHandler;
            _thread.Name = _threadData.NamePrefix + "-LM";

            _lmHandler.HandlerReady += TryStart;
            TryStart();
        }

        public override void RequestStop()
        {
            base.RequestStop();
            // Unsubscribing after the stop keeps a later Ready event from starting a thread that
            // was asked to stop before it ran.
            _lmHandler.HandlerReady -= TryStart;
        }

        public override void Start()
        {
            TryStart();
        }

        /// <summary>
        /// Both checks matter: a handler that is not Ready defers the start, and the Unstarted test
        /// keeps repeated Ready events or Start calls from starting the thread twice.
        /// </summary>
        void TryStart()
        {
            if (_lmHandler.State == LMHandlerState.Ready
                && _thread.ThreadState == System.Threading.ThreadState.Unstarted)
            {
                base.Start();
            }
        }

        protected override void OnNoMessage()
        {
            // Tags this worker thread's log properties with the server ID before the handler runs,
            // so the handler's log lines carry it.
            SetThreadContext(_lmHandler.ConfigServer.ID);
            _lmHandler.OnNoMessage();
        }

        protected override IList<PersistedMessage> ReadNextMessages()
        {
            var messages = _persistedMsgRepository.GetNextMessagesFor(_threadData.CustomerName,
               HostPortList, MaxMessagesPerQuery);
            return messages;
        }

        protected override string ProcessMessage(PersistedMessage persistedMsg, string msgBody)
        {
            SetThreadContext(_lmHandler.ConfigServer.ID);
            return _lmHandler.ProcessMessage(persistedMsg.LMServer, persistedMsg.Port, msgBody);
        }
    }
}
