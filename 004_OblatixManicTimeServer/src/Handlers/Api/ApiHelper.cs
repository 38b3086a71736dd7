/*
 * Reads the requested API version from a versioned media type in the Content-Type or Accept header
 * and checks it against a supported range that can be changed. It also sorts requests by path into
 * API and UI-API calls. Both header readers share one parser, which strips media-type parameters
 * and then matches the vendor pattern.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Handlers.Api
{
    public static class MajorVersions
    {
        public const int Version2 = 2;
        public const int Version3 = 3;
    }

    public static class ApiHelper
    {
        /// <summary>
        /// Captures the number after ".v" in the vendor JSON media type, ignoring letter case.
        /// </summary>
        private static readonly Regex VersionedMediaType = new(@"^application/vnd\.manictime\.v(\d+)\+json$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static int MinSupportedApiVersion { get; set; } = MajorVersions.Version2;

        public static int MaxSupportedApiVersion { get; set; } = MajorVersions.Version3;

        public static int? GetApiVersionFromContentType(HttpRequest request) => GetApiVersion(request.ContentType);

        public static int? GetApiVersionFromAccept(HttpRequest request) =>
            request.Headers[HeaderNames.Accept].SelectMany(a => a.Split(',')).Select(GetApiVersion).FirstOrDefault(a => a != null);

        /// <summary>
        /// StartsWithSegments matches "/api" and "/api/..." but not "/apis".
        /// </summary>
        public static bool IsApiRequest(HttpRequest request) => request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase);

        public static bool IsJavascriptRequest(HttpRequest request) => request.Path.StartsWithSegments("/ui-api", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A null version fails both lifted comparisons, so it is never valid; with the default
        /// range only 2 and 3 pass.
        /// </summary>
        public static bool IsValidApiVersion(this int? apiVersion) =>
            apiVersion >= MinSupportedApiVersion && apiVersion <= MaxSupportedApiVersion;

        private static int? GetApiVersion(string mediaType)
        {
            // Parameters after the first semicolon are dropped and whitespace is trimmed before
            // matching.
            var match = mediaType == null ? null : VersionedMediaType.Match(mediaType.Split(';')[0].Trim());
            return match is { Success: true } ? int.Parse(match.Groups[1].Value) : null;
        }
    }
}
