/*
 * Runs a TCP listener with a simple text exchange: on accept it sends "ready", then alternates
 * between one read of up to 32 KB and a reply of "ok". Each step is started from the previous
 * step's async callback. Each received chunk is decoded as UTF-8 and passed to every
 * OnDataReceived subscriber through BeginInvoke, so handlers run on pool threads and the reply
 * does not wait for them. A new accept is posted only when the current connection ends or fails,
 * so clients are served one at a time and share the single receive buffer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using log4net;

namespace QuadeVex.BravaTia.Shared.TcpLib
{
    public delegate void OnDataReceivedEventHandler(object sender, string message);

    public class TcpServer
    {
        /// <summary>
        /// Receive buffer reused for every read; one read takes at most 32*1024 = 32768 bytes, so a
        /// longer message reaches subscribers in several pieces.
        /// </summary>
        private byte[] _data = new byte[32*1024];
        private Socket _server;

        private static readonly ILog _logger = LogManager.GetLogger(typeof (TcpServer));

        public event OnDataReceivedEventHandler OnDataReceived;
        
        public void Listen(int port, int maxConnections)
        {
            _server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, port);
            
            _server.Bind(ep);
            // maxConnections is the OS backlog of pending connections, not a limit on clients
            // served.
            _server.Listen(maxConnections);
            // Only one accept is outstanding; the error paths and the zero-byte read below post
            // the next one.
            _server.BeginAccept(AcceptConnections, _server);
            _logger.Info("Tcp Server starts listening on port " + port.ToString() + " with " + maxConnections.ToString() + " connections");
        }

        private void AcceptConnections(IAsyncResult iar)
        {
            Socket accepted = null;
            try
            {
                Socket current = (Socket) iar.AsyncState;
                accepted = current.EndAccept(iar);
                
                
                byte[] data = Encoding.UTF8.GetBytes("ready");
                accepted.BeginSend(data, 0, data.Length, SocketFlags.None, SendData, accepted);
            }
            catch (SocketException e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("Error occured while client connecting the server.\r\nClient probably disconnected", e);
                }        
                if (accepted != null)
                {
                    _logger.Error("Closing current connection");
                    accepted.Close();
                }
                _logger.Error("Server restarts listening");
                // Re-posting the accept keeps the listener alive after a failed accept; without
                // it, no further client would be taken.
                _server.BeginAccept(AcceptConnections, _server);
            }
        }

        private void SendData(IAsyncResult iar)
        {
            Socket sender = null;
            try
            {
                sender = (Socket)iar.AsyncState;                
                sender.EndSend(iar);
                
                // The next read is posted only after a send completes, so the server always
                // answers before reading again.
                sender.BeginReceive(_data, 0, _data.Length, SocketFlags.None, ReceiveData, sender);             
            }
            catch (SocketException e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("Error occured while client sending data to the server.\r\nClient probably disconnected" , e);
                }
                if (sender != null)
                {
                    _logger.Error("Closing current connection");
                    sender.Close();
                }
                _logger.Error("Server restarts listening");
                _server.BeginAccept(AcceptConnections, _server);
            }
        }

        private void ReceiveData(IAsyncResult iar)
        {
            Socket receiver = null;
            try
            {
                receiver = (Socket) iar.AsyncState;
                int received = receiver.EndReceive(iar);
                // A zero-byte read means the client closed its side, so the socket is closed and
                // the server goes back to accepting.
                if (received == 0)
                {                    
                    receiver.Close();
                    _server.BeginAccept(AcceptConnections, _server);
                    return;
                }
                // Only the received count is decoded; for example, 5 bytes "hello" give "hello"
                // with no leftover bytes from earlier, longer reads.
                string message = Encoding.UTF8.GetString(_data, 0, received);
                if (OnDataReceived != null)
                {
                    foreach (OnDataReceivedEventHandler handler in OnDataReceived.GetInvocationList())
                    {
                        // BeginInvoke works only on single-target delegates, so each subscriber is
                        // started separately; the handlers run concurrently and their exceptions
                        // never reach this method.
                        handler.BeginInvoke(this, message, null, null);
                    }
                }
                
                byte[] data = Encoding.UTF8.GetBytes("ok");
                // Sending "ok" leads back to SendData, which posts the next receive and keeps the
                // loop going.
                receiver.BeginSend(data, 0, data.Length, SocketFlags.None, SendData, receiver);
            }
            catch (SocketException e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("Error occured while server receiving data from the client.\r\nClient probably disconnected", e);
                }
                if (receiver != null)
                {
                    _logger.Error("Closing current connection");
                    receiver.Close();
                }
                _logger.Error("Server restarts listening");
                _server.BeginAccept(AcceptConnections, _server);
            }
        }
    }
}
