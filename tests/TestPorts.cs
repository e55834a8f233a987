using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Free loopback ports for the listeners the tests start (compiled into each test project that starts one). Ports
/// below Linux's ephemeral range (32768-60999), from which the outgoing connections of the test runs beside this one
/// take theirs, counted up from a random start so that this run never hands out one twice.
/// </summary>
static class TestPorts
{
    static int _nextPort = new Random(Guid.NewGuid().GetHashCode()).Next(20000, 30000);

    public static int FreePort()
    {
        while (true)
        {
            int port = Interlocked.Increment(ref _nextPort);
            try { var listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); listener.Stop(); return port; }
            catch (SocketException) { }
        }
    }
}
