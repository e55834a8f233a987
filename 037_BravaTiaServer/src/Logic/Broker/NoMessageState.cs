/*
 * Records when a message and when a no-message event were last handled, so callers can detect 120
 * seconds without messages.
 */
using System;

namespace BravaTia.Server.Logic.Broker
{
    internal class NoMessageState
    {
        private DateTime _recentNoMsgHandledTime = DateTime.MinValue;
        private DateTime _recentMsgHandledTime = DateTime.Now;

        private const int NoMessageTimeoutSeconds = 120;

        internal void MessageHandled()
        {
            _recentMsgHandledTime = DateTime.Now;
        }
        internal void NoMessageHandled()
        {
            _recentNoMsgHandledTime = DateTime.Now;
        }

        internal bool IsNoMessageHandlingRequired()
        {
            // Returns true once per quiet spell: the last message time counts from construction,
            // and after NoMessageHandled it stays earlier until MessageHandled runs again.
            if ((DateTime.Now - _recentMsgHandledTime).TotalSeconds > NoMessageTimeoutSeconds &&
                _recentNoMsgHandledTime < _recentMsgHandledTime)
            {
                return true;
            }
            return false;
        }

        internal bool IsNoMessageTimespanElapsed()
        {
            return (DateTime.Now - _recentMsgHandledTime).TotalSeconds > NoMessageTimeoutSeconds;
        }
    }
}
