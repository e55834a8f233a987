/*
 * Declares three delegate types with one shared signature: a sender object and a String message.
 */
using System;
using System.Net.Sockets;

namespace BravaTia.Shared.HttpLib
{
    public delegate void ProxyExceptiondEventHandler(object sender, String message);
    public delegate void RequestExceptiondEventHandler(object sender, String message);
    public delegate void RequestEndedEventHandler(object sender, String message);
}
