/*
 * AddHandler stores an entry under a fresh token and runs the handler on the thread pool behind a
 * semaphore. A later TryTakeResult polls by token and hands over a finished result once. Start
 * must run before expired results are ever removed. The timer then drops finished entries older
 * than the timeout; unfinished ones stay. Dispose stops the timer and frees the semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BravaTia.Server.Enums;
using BravaTia.Shared.XML;
using log4net;
using BravaTia.Server.DAL.Repositories;

namespace BravaTia.Server.Listeners
{
    /// <summary>
    /// Runs agent request handlers in the background, at most maxThreads at a time, and keeps each
    /// result under a token until the agent takes it or the timeout passes.
    /// </summary>
    internal sealed class AgentsListenerAsyncHandler : IDisposable
    {
        /// <summary>
        /// The worker writes Result before the volatile Done, so a poller that sees Done also sees
        /// the Result. CreatedUtc is set at queue time, so expiry counts from queuing, not
        /// completion.
        /// </summary>
        private sealed class Entry
        {
            public volatile bool Done;
            public XmlUlmContext Result;
            public DateTime CreatedUtc = DateTime.UtcNow;
        }

        private readonly ConcurrentDictionary<string, Entry> _entries = new ConcurrentDictionary<string, Entry>();
        private readonly ISessionProducer _sessionProducer;
        private readonly TimeSpan _timeout;
        private readonly SemaphoreSlim _slots;
        private readonly ILog _logger;
        private Timer _cleanupTimer;

        public AgentsListenerAsyncHandler(ISessionProducer sessionProducer, TimeSpan timeout, int maxThreads, ILog logger)
        {
            _sessionProducer = sessionProducer ?? throw new ArgumentNullException(nameof(sessionProducer));
            _timeout = timeout;
            // A non-positive maxThreads falls back to one slot per processor; on eight cores,
            // eight handlers run at once.
            _slots = new SemaphoreSlim(maxThreads > 0 ? maxThreads : Environment.ProcessorCount);
            _logger = logger;
        }

        public void Start()
        {
            // The check period equals the timeout, so an entry queued at 0 with a 5-minute timeout
            // is not yet older at the 5-minute check and goes at 10. A finished entry can live
            // close to twice the timeout.
            _cleanupTimer = new Timer(_ => RemoveExpired(), null, _timeout, _timeout);
        }

        public void Stop()
        {
            _cleanupTimer?.Dispose();
            _cleanupTimer = null;
        }

        /// <summary>
        /// Queues the handler and returns the token under which its result will wait.
        /// </summary>
        public string AddHandler(IRequestHandler<XmlUlmContext> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            string token = Guid.NewGuid().ToString("N");
            var entry = new Entry();
            // The entry is stored before the task starts, so an immediate poll gets InProgress,
            // not NotFound.
            _entries[token] = entry;
            Task.Run(async () =>
            {
                await _slots.WaitAsync().ConfigureAwait(false);
                try
                {
                    // A throwing handler leaves Result null, which TryTakeResult reports as
                    // Failed.
                    entry.Result = handler.HandleRequest();
                }
                catch (Exception ex)
                {
                    _logger?.Error($"Async agent request {token} failed", ex);
                }
                finally
                {
                    _slots.Release();
                    handler.Dispose();
                    entry.Done = true;
                }
            });
            return token;
        }

        /// <summary>
        /// Success or Failed hands the result over once and forgets the token.
        /// </summary>
        public RequestProcessingState TryTakeResult(string token, out XmlUlmContext result)
        {
            result = null;
            if (token == null || !_entries.TryGetValue(token, out Entry entry))
                return RequestProcessingState.NotFound;
            if (!entry.Done)
                return RequestProcessingState.InProgress;

            // The token is removed before returning, so a second call with it gets NotFound.
            _entries.TryRemove(token, out _);
            result = entry.Result;
            return result != null ? RequestProcessingState.Success : RequestProcessingState.Failed;
        }

        private void RemoveExpired()
        {
            DateTime expired = DateTime.UtcNow - _timeout;
            // ToList takes a snapshot before removing, and only finished entries qualify.
            foreach (var pair in _entries.Where(p => p.Value.Done && p.Value.CreatedUtc < expired).ToList())
                _entries.TryRemove(pair.Key, out _);
        }

        public void Dispose()
        {
            Stop();
            _slots.Dispose();
        }
    }
}
