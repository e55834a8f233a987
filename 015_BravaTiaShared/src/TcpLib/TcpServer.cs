/*
 * Runs an asynchronous IPv4 TCP listener that serves one accepted client at a time with a fixed
 * exchange: on accept it sends "ready", then loops receive, raise OnDataReceived, reply "ok".
 * Control passes through a chain of callbacks, AcceptConnections, SendData and ReceiveData, each
 * started by the previous one's Begin call. After a client is accepted, no new accept is posted
 * until that client closes or a socket error occurs, and then BeginAccept is issued again. All
 * received bytes land in the one _data buffer. Subscribers run asynchronously, so the "ok" reply
 * does not wait for them.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using log4net;


namespace BravaTia.Shared.TcpLib
{
    /// <summary>
    /// Receives the server that got the data and the UTF-8 text decoded from a single receive call.
    /// </summary>
    public delegate void OnDataReceivedEventHandler(TcpServer server, string data);

    public class TcpServer
    {
        /// <summary>
        /// Each subscriber is started separately through BeginInvoke, so handlers can run at the
        /// same time as each other and as the next receive.
        /// </summary>
        public event TcpLib.OnDataReceivedEventHandler OnDataReceived;

        private static readonly ILog _logger = LogManager.GetLogger(typeof(BravaTia.Shared.TcpLib.TcpServer));

        /// <summary>
        /// Receive buffer for the active client; one receive yields at most 32768 bytes, so a
        /// longer message arrives over several ReceiveData calls, each raising its own event.
        /// </summary>
        private Byte[] _data = new Byte[32768];
        private Socket _server = null;

        

        /// <summary>
        /// maxConnections is passed as the listen backlog, which is how many pending connections
        /// the OS may queue, not how many clients are served at once.
        /// </summary>
        public void Listen(Int32 port, Int32 maxConnections)
        {
            _server = new Socket(
               AddressFamily.InterNetwork,
               SocketType.Stream,
               ProtocolType.Tcp
               );
            // IPAddress.Any binds the port on every local IPv4 interface.
            IPEndPoint ipLocal = new IPEndPoint(IPAddress.Any, port);

            this._server.Bind(ipLocal);
            this._server.Listen(maxConnections);
            // The listening socket travels as AsyncState so that AcceptConnections can call
            // EndAccept on it.
            this._server.BeginAccept(new AsyncCallback(AcceptConnections), _server);

            _logger.Info("Tcp Server starts listening on port " + port.ToString() + " with " + maxConnections.ToString() + " connections");
        }

        private void AcceptConnections(IAsyncResult iar)
        {
            Socket client = null;

            try
            {
                client = ((Socket)iar.AsyncState).EndAccept(iar);

                // This greeting is what TcpClient.Send reads and discards before its first
                // message.
                Byte[] byData = Encoding.UTF8.GetBytes("ready");
                // The client socket is passed as AsyncState; SendData finishes this send and then
                // starts the first receive.
                client.BeginSend(byData, 0, byData.Length,
                    SocketFlags.None, new AsyncCallback(SendData), client);
            }
            catch (SocketException sexc)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("Error occured while client connecting the server.\r\nClient probably disconnected", sexc);
                }

                if (client != null)
                {
                    _logger.Error("Closing current connection");
                    client.Close();
                }
                _logger.Error("Server restarts listening");
                // Posting a new accept after a failure keeps the server reachable for the next
                // client.
                this._server.BeginAccept(new AsyncCallback(AcceptConnections), _server);
            }
        }

        /// <summary>
        /// Used for both the "ready" greeting and every "ok" reply, so each completed send leads
        /// straight back to waiting for the client's next message.
        /// </summary>
        private void SendData(IAsyncResult iar)
        {
            Socket client = null;
            try
            {
                client = (Socket)iar.AsyncState;
                client.EndSend(iar);
                client.BeginReceive(_data, 0, _data.Length, SocketFlags.None,
                    new AsyncCallback(ReceiveData), client);
            }
            catch (SocketException sexc)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("Error occured while client sending data to the server.\r\nClient probably disconnected", sexc);
                }

                if (client != null)
                {
                    _logger.Error("Closing current connection");
                    client.Close();
                }
                _logger.Error("Server restarts listening");
                this._server.BeginAccept(new AsyncCallback(AcceptConnections), _server);
            }
        }

        private void ReceiveData(IAsyncResult iar)
        {
            Socket client = null;
            try
            {
                client = (Socket)iar.AsyncState;
                int received = client.EndReceive(iar);
                // Zero bytes means the client closed its side; only at this point is the next
                // accept posted.
                if (received == 0)
                {
                    client.Close();
                    this._server.BeginAccept(new AsyncCallback(AcceptConnections), _server);
                }
                else
                {
                    // Only the bytes received in this call are decoded; leftover bytes from
                    // earlier, longer messages in _data are ignored.
                    String dataGot = Encoding.UTF8.GetString(_data, 0, received);

                    if (OnDataReceived != null)
                    {
                        foreach (OnDataReceivedEventHandler handler in OnDataReceived.GetInvocationList())
                        {
                            // BeginInvoke needs a single-target delegate, hence the loop over the
                            // invocation list; no callback is given and EndInvoke is never called,
                            // so handler results and exceptions are not collected here.
                            handler.BeginInvoke(this, dataGot, null, null);
                        }
                    }

                    // The acknowledgement is sent right after the handlers are started, before
                    // they finish, so "ok" confirms only that the data arrived.
                    Byte[] data = Encoding.UTF8.GetBytes("ok");
                    client.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendData), client);
                }
            }
            catch (SocketException sexc)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("Error occured while server receiving data from the client.\r\nClient probably disconnected", sexc);
                }

                if (client != null)
                {
                    _logger.Error("Closing current connection");
                    client.Close();
                }
                
                _logger.Error("Server restarts listening");
                this._server.BeginAccept(new AsyncCallback(AcceptConnections), _server);
            }
        }
    }
}
