/*
 * Holds the protocol, host, port and virtual directory the server listens on, and composes the
 * public base URL from them.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using System;

namespace Oblatix.ManicTime.Server.Web;

public class WebHostConfiguration
{
    public WebHostConfiguration(string protocol = "http", string hostName = "+", int portNumber = 8080, string virtualDir = "")
    {
        // Checked ignoring case, but Protocol keeps the caller's spelling.
        if (!protocol.IsAnyOf(StringComparer.OrdinalIgnoreCase, "http", "https"))
        {
            throw new ArgumentException(string.Format("Invalid protocol: '{0}'. Only http or https are allowed.", protocol),
                "protocol");
        }
        Protocol = protocol;
        HostName = hostName;
        PortNumber = portNumber;
        VirtualDir = virtualDir.TrimEnd('/');
    }

    public string Protocol { get; private set; }
    public string HostName { get; private set; }
    public int PortNumber { get; private set; }
    public string VirtualDir { get; private set; }

    public string Url
    {
        get
        {
            var hostName = HostName == "+" || HostName == "*" ? Environment.MachineName.ToLowerInvariant() : HostName;
            // Port 80 is dropped for https as well.
            var portPart = PortNumber == 80 ? string.Empty : ":" + PortNumber;
            return string.Format("{0}://{1}{2}/{3}", Protocol, hostName, portPart, VirtualDir).TrimEnd('/');
        }
    }
}
