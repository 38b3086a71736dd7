/*
 * Asks the update service for the latest server version, sending the running version, OS version,
 * platform, installed .NET versions, culture and the caller's cache statistics as query
 * parameters. The parsed answer is kept in LatestVersion for later readers.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Http.HttpRequestSending;
using Oblatix.ManicTime.Shared.Http.ServicesHttpClient;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.LatestVersionChecks
{
    public class LatestVersionChecker
    {
        private const string Url = "http://updates.example/ServerVersions/Latest";

        private readonly HttpRequestSenderCache _httpRequestSenderCache;
        /// <summary>
        /// Null until a check completes, and set back to null whenever the service returns an empty
        /// version.
        /// </summary>
        public Version LatestVersion { get; private set; }

        public LatestVersionChecker(HttpRequestSenderCache httpRequestSenderCache)
        {
            _httpRequestSenderCache = httpRequestSenderCache;
        }

        public async Task<Version> CheckForLatestVersion(string coreServer, string reportsServer)
        {
            var url = $"{Url}?{QueryStringHelper.CreateQueryString(new NameValueCollection
            {
                ["currentVersion"] = SystemInfo.Current.ApplicationVersionString,
                ["operatingSystemVersion"] = Environment.OSVersion.Version.ToString(),
                ["platform"] = SystemInfo.Current.Platform,
                ["dotNetVersions"] = DotNetVersionFormatter.FormatDotNetVersions(SystemInfo.Current.InstalledDotNetVersions),
                ["systemCulture"] = CultureInfo.CurrentCulture.Name,
                ["coreServer"] = coreServer,
                ["reportsServer"] = reportsServer,
            })}";

            // An empty body yields null; otherwise the body must parse as a version, e.g. "5.1.2"
            // becomes 5.1.2, and text that doesn't parse makes the Version constructor throw.
            var version = (await GetVersion(url).ConfigureAwait(false)).Resource;
            LatestVersion = string.IsNullOrEmpty(version) ? null : new Version(version);
            return LatestVersion;
        }
        
        private async Task<ServerHttpResponse<string>> GetVersion(string url)
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Get, url);
            httpRequest.Headers.Add("Accept", MediaTypes.ApplicationJson);

            // Sent with CancellationToken.None, so this request runs to completion or failure
            // regardless of host shutdown.
            using var response = await _httpRequestSenderCache.Get(null).SendAsync(httpRequest, CancellationToken.None).ConfigureAwait(false);
            return new ServerHttpResponse<string>(response);
        }
    }
}
