/*
 * Declares one delegate type taking a sender and a String message.
 */
using System;
using System.Net.Sockets;

namespace BravaTia.Shared.TcpLib
{
    public delegate void OnMessageReceivedEventHandler(object sender, String message);
}
