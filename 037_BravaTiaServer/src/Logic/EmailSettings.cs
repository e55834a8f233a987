/*
 * Mutable holder for outgoing mail settings: server, port, credentials, sender, recipient and an
 * SSL switch, with no behaviour of its own.
 */
using BravaTia.Server.Utils;
using log4net;


namespace BravaTia.Server.Logic
{
    public sealed class EmailSettings
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public bool UseSSL { get; set; }
    }
}
