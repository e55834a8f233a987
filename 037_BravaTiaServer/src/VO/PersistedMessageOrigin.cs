/*
 * Records where a stored message came from: customer name, LMServer name and port, and message
 * type.
 */
using BravaTia.Server;
using BravaTia.Shared.Enums;

namespace BravaTia.Server.VO
{
    public class PersistedMessageOrigin
    {
        public string CustomerName { get; set; }
        public string LMServer { get; set; }
        public int Port { get; set; }
        public MessageTypes MessageType { get; set; }
    }
}
