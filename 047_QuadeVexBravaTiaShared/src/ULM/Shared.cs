namespace QuadeVex.ULM.Shared
{
    public delegate void OnReceive(string message);

    // The ULM programs use these classes of QuadeVex.BravaTia.Shared under their own namespace.
    public class WinAPIs : QuadeVex.BravaTia.Shared.WinAPIs { }

    public class Tools : QuadeVex.BravaTia.Shared.Tools { }

    public class MessageSender : QuadeVex.BravaTia.Shared.MessageSender
    {
        public MessageSender(string senderName) : base(senderName) { }

        public new event OnReceive OnMessageReceive
        {
            add { base.OnMessageReceive += value.Invoke; }
            remove { base.OnMessageReceive -= value.Invoke; }
        }
    }
}

namespace QuadeVex.ULM.Shared.TcpLib
{
    public delegate void DataReceivedEventHandler(object sender, string message);

    /// <summary>TcpLib.TcpServer: greets with "ready" and answers every message with "ok".</summary>
    public class TcpServer : QuadeVex.BravaTia.Shared.TcpLib.TcpServer
    {
        public new event DataReceivedEventHandler OnDataReceived
        {
            add { base.OnDataReceived += value.Invoke; }
            remove { base.OnDataReceived -= value.Invoke; }
        }
    }

    /// <summary>015's TcpClient (compiled into this assembly), the client of that protocol.</summary>
    public class TcpClient : global::BravaTia.Shared.TcpLib.TcpClient { }
}
