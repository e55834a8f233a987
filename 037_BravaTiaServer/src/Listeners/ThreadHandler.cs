/*
 * Contracts for request handling and per-host worker threads. A request handler returns a typed
 * result and is disposable, thread data looks up host contexts by host and port, and thread
 * handlers add Start, RequestStop, Abort and a timed Join.
 */
using System;
using System.Collections.Generic;
using BravaTia.Shared.Enums;
using log4net;

namespace BravaTia.Server.Listeners
{
    public interface IRequestHandler<TResult> : IDisposable
    {
        TResult HandleRequest();
    }

    interface IThreadData
    {
        string CustomerName { get; }
        string NamePrefix { get; }
        List<HostContext> HostsContext { get; }
        HostContext GetHostContext(string host, int port);
    }

    interface IThreadHandler
    {
        string CustomerName { get; set; }
        string NamePrefix { get; set; }
        string GetResponse(string host, int port);
        void NotifyOnNewMessage(MessageTypes type);

        bool Contains(string host, int port);        
        void Start();
        void Abort();
        void RequestStop();
        bool Join(int milisecTimeout);
    }
}
