/*
 * Registers, once per process, an IPC client channel and a well-known client type mapped to the
 * fixed server URL, and hands callers a proxy for that type. ConfigureClient must run for a type
 * before GetObject, or GetObject throws RemotingException.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace BravaTia.Shared.IpcLib
{
	/// <summary>
	/// Client side of the IPC channel that RemoteServer.ConfigureServer opens ("localhost:9090", "RemoteServer.rem").
	/// </summary>
	internal static class RemotingHelper
	{
		private const string ServerUrl = "ipc://localhost:9090/RemoteServer.rem";

		public static void ConfigureClient(Type type)
		{
			// Checking by channel name turns repeat calls into no-ops; the second argument asks
			// for channel security.
			if (ChannelServices.GetChannel("ipc client") == null)
				ChannelServices.RegisterChannel(new IpcClientChannel("ipc client", null), true);
			if (RemotingConfiguration.IsWellKnownClientType(type) == null)
				RemotingConfiguration.RegisterWellKnownClientType(type, ServerUrl);
		}

		public static object GetObject(Type type)
		{
			var entry = RemotingConfiguration.IsWellKnownClientType(type);
			if (entry == null) throw new RemotingException("Type not found: " + type);
			// Activator.GetObject only builds a proxy; a server that is not running shows up on
			// the first call through it.
			return Activator.GetObject(entry.ObjectType, entry.ObjectUrl);
		}
	}
}
