/*
 * Pairs one host and port with a thread-safe queue of pending reply strings, which starts empty.
 */
using System.Collections.Concurrent;

namespace BravaTia.Server.Listeners
{
    internal class HostContext
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public ConcurrentQueue<string> ResponseQ { get; set; }

        public HostContext(string host, int port)
        {
            Host = host;
            Port = port;
            ResponseQ = new ConcurrentQueue<string>();
        }
    }
}
