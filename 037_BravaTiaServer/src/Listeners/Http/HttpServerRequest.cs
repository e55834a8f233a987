/*
 * Immutable holder that pairs a received HttpListenerContext with the request ID and local arrival
 * time that HttpServer.ListenerGetContext assigns to it.
 */
using System;
using System.Net;

namespace BravaTia.Server.Listeners.Http
{
    public class HttpServerRequest
    {
        public HttpServerRequest(string requestId, HttpListenerContext context, DateTime receivedDate)
        {
            RequestId = requestId;
            Context = context;
            ReceivedDate = receivedDate;
        }

        public String RequestId { get; }

        public HttpListenerContext Context { get; }

        public DateTime ReceivedDate { get; }

    }
}
