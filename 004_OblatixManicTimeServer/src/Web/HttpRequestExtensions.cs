/*
 * Builds absolute URLs from the current request, and lists every address under which the server
 * may be reached for a given path.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Oblatix.ManicTime.Server.Web;

public static class HttpRequestExtensions
{
    public static string GetAbsoluteUrl(this HttpRequest request, string path)
    {
        return UrlHelper.GetAbsoluteUrl(request.Scheme, request.Host.ToString(), request.PathBase, path);
    }

    public static string[] GetPossibleUrls(this HttpRequest request, WebHostConfiguration configuration, string path)
    {
        // Port 80 gets no suffix, so 80 gives an empty string and 8080 gives :8080.
        string PortSuffix(int port) => port == 80 ? string.Empty : $":{port}";

        var hostName = configuration.HostName;

        // A named host yields a single URL; only the wildcard hosts + and * fan out to request,
        // machine-name and IP forms.
        if (!hostName.IsAnyOf("+", "*"))
        {
            return new[] { $"{configuration.Url}/{path}" };
        }

        var urls = new List<string>
        {
            GetAbsoluteUrl(request, path),
            $"{configuration.Protocol}://{System.Environment.MachineName.ToLowerInvariant()}{PortSuffix(configuration.PortNumber)}/{configuration.VirtualDir}{path}",
        };

        // When the platform cannot report DNS eligibility the address is kept rather than dropped.
        bool IsDnsEligible(UnicastIPAddressInformation a)
        {
            try
            {
                return a.IsDnsEligible;
            }
            catch (PlatformNotSupportedException)
            {
                return true;
            }
        }

        urls.AddRange(NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(a => a.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && IsDnsEligible(a))
            .Select(a => $"{configuration.Protocol}://{a.Address.ToString().ToLowerInvariant()}{PortSuffix(configuration.PortNumber)}/{configuration.VirtualDir}")
            .Select(a=> a + path));
        // Trailing slashes are trimmed before Distinct, so URLs that differ only by a final slash
        // collapse to one.
        return urls.Select(a=> a.TrimEnd('/')).Distinct().ToArray();
    }
}
