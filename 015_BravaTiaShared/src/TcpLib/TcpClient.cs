/*
 * Opens a blocking IPv4 TCP connection to a server given as a literal IP address and sends UTF-8
 * text messages over it, treating each send as a request that waits for a text acknowledgement.
 * Connect creates the socket on demand and calls Disconnect on any failure, so Connected is the
 * gate Send checks before any I/O. The first Send on a connection first reads one greeting from
 * the server, and _greetingReceived records that. Disconnect resets the flag, so a reconnect reads
 * the greeting again. Send returns true only when the reply read after the message is exactly
 * "ok".
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using log4net;


namespace BravaTia.Shared.TcpLib
{
    public class TcpClient
    {
        /// <summary>
        /// Milliseconds, applied to Socket.SendTimeout; a blocking send that cannot finish within
        /// one second throws a SocketException, which Send catches and turns into a false result.
        /// </summary>
        private const int SEND_TIMEOUT = 1000;

        private Socket _server = null;
        /// <summary>
        /// True once the server's first message has been read on the current socket; it must go
        /// back to false whenever _server is recreated, or the next greeting would be read as the
        /// reply to a message.
        /// </summary>
        private bool _greetingReceived = false;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(BravaTia.Shared.TcpLib.TcpClient));

        /// <param name="serverName">contains ip only</param>
        public void Connect(string serverName, int port)
        {
            IPAddress serverIp;
            // Only literal addresses parse here; a host name fails TryParse and falls to the else
            // branch, which only logs and leaves the client unconnected.
            if (IPAddress.TryParse(serverName, out serverIp))
            {
                IPEndPoint ipEnd = new IPEndPoint(serverIp, port);

                // An existing socket is reused; Disconnect always sets _server to null, so after a
                // failed attempt the next Connect builds a fresh socket.
                if (_server == null)
                {
                    _server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    _server.SendTimeout = SEND_TIMEOUT;
                }

                try
                {
                    _server.Connect(ipEnd);
                    if (!this.Connected())
                    {
                        Disconnect();
                    }
                }
                catch (SocketException sexc)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        StringBuilder sb = new StringBuilder("Could not connect tcp server on ip: ");
                        sb.Append(serverName);
                        sb.Append(" on port: ");
                        sb.Append(port.ToString());

                        _logger.Error(sb.ToString(), sexc);
                    }

                    // Any connect failure closes and drops the socket, so Connected returns false
                    // and Send returns false without touching the network.
                    Disconnect();
                }
            }
            else if (_logger.IsErrorEnabled)
            {
                StringBuilder sb = new StringBuilder("Could parse server ip: ");
                sb.Append(serverName);
                sb.Append(" . Server is not connected.");
                _logger.Error(sb.ToString());
            }
        }


        public bool Connected()
        {
            bool res = false;
            if (_server != null && _server.Connected)
            {
                res = true;
            }

            return res;
        }

        public void Disconnect()
        {
            if (_server != null)
            {
                if (_server.Connected)
                {
                    // Shutdown is only called on a connected socket; Close then releases it in
                    // either case.
                    _server.Shutdown(SocketShutdown.Both);
                }

                _server.Close();
                _server = null;
                _greetingReceived = false;
            }
        }

        public Boolean Send(string message)
        {
            Boolean retVal = false;

            if (Connected())
            {
                try
                {

                    Byte[] bytesReceived = new Byte[16384];
                    Int32 rs;
                    string recStr;
                    if (!_greetingReceived)
                    {
                        // The greeting's content is decoded but never checked; reading it only
                        // removes it from the stream before the message goes out.
                        rs = this._server.Receive(bytesReceived);
                        recStr = System.Text.Encoding.UTF8.GetString(bytesReceived, 0, rs);
                        _greetingReceived = true;
                    }

                    // Socket.Send returns the number of bytes sent; an empty message encodes to
                    // zero bytes, so Send skips the reply read and returns false.
                    if (_server.Send(Encoding.UTF8.GetBytes(message)) != 0)
                    {
                        bytesReceived = new Byte[16384];
                        rs = this._server.Receive(bytesReceived);
                        recStr = System.Text.Encoding.UTF8.GetString(bytesReceived, 0, rs);

                        // An exact, case-sensitive match against the acknowledgement that
                        // TcpServer.ReceiveData sends; any other reply text gives false.
                        if (recStr == "ok")
                        {
                            retVal = true;
                        }
                    }
                }
                catch (SocketException sexc)
                {
                    // Socket errors go to the console rather than the log and are reported as
                    // false; the socket is left open and still counts as connected if the OS says
                    // so.
                    Console.WriteLine(sexc.Message);
                }
            }

            return retVal;
        }
    }
}
