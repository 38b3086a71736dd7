using System;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace Oblatix.ManicTime.Server.Hosting;

public static class ConnectionInfoExtensions
{
	public static Boolean IsLocal(this ConnectionInfo connection)
	{
		return connection.RemoteIpAddress != null && connection.LocalIpAddress != null
			? connection.RemoteIpAddress.Equals(connection.LocalIpAddress)
			// are we running in-memory TestServer, assume local
			: connection.RemoteIpAddress == null || IPAddress.IsLoopback(connection.RemoteIpAddress);
	}
}
