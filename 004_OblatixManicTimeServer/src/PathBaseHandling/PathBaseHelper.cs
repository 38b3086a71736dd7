using System;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.PathBaseHandling
{
    /// <summary>
    /// Provides path base extraction so it can be used in other contexts where there is no
    /// access to http request.
    /// 
    /// Path base segment count is a setting that instructs the server of number of segments
    /// (separated by /) to treat as path base.
    /// 
    /// Examples are easiest way to explain it. Context takes only a path:
    /// "/foo/bar" -> pathBaseSegmentCount = 0 -> pathBase = ""      , path = "/foo/bar"
    /// "/foo/bar" -> pathBaseSegmentCount = 1 -> pathBase = "/foo"  , path = "/bar"
    /// "/foo/bar" -> pathBaseSegmentCount = 2 -> pathBase = "/foo/bar", path = ""
    /// "/foo/bar" -> pathBaseSegmentCount = 3 -> pathBase = "/foo/bar", path = ""
    /// "/foo/bar" -> pathBaseSegmentCount = 4 -> pathBase = "/foo/bar", path = ""
    /// "/" -> pathBaseSegmentCount = 0 -> pathBase = "", path = "/"
    /// "/" -> pathBaseSegmentCount = 1 -> pathBase = "/", path = ""
    /// "/" -> pathBaseSegmentCount = 2 -> pathBase = "/", path = ""
    /// "" -> pathBaseSegmentCount = 0 -> pathBase = "", path = ""
    /// "" -> pathBaseSegmentCount = 1 -> pathBase = "", path = ""
    /// </summary>
    public static class PathBaseHelper
    {
        /// <summary>
        /// For a non-null value, pathBase followed by path always gives back the original value.
        /// </summary>
        public static (string pathBase, string path) SplitIntoPathBaseAndPath(string value, int pathBaseSegmentCount)
        {
            if (pathBaseSegmentCount < 0)
            {
                throw new ArgumentException($"Invalid path base segment count: {pathBaseSegmentCount}", nameof(pathBaseSegmentCount));
            }
            if (pathBaseSegmentCount == 0)
            {
                // Strictly this should be "/" not "", but
                // http request path is stripped of "/" and "" is simpler
                // to handle.
                return ("", value); 
            }
            // Empty or root alone: all of it becomes the path base, as in the "/" examples above.
            if (string.IsNullOrEmpty(value) || value == "/")
            {
                return (value, "");
            }
            // Assumes value starts with '/'. The search begins past it, so the leading slash is
            // never taken as a segment boundary.
            var separatorIndex = 1;
            var searchStart = 1;
            for (var index = 0; index < pathBaseSegmentCount; index++)
            {
                var location = value.IndexOf('/', searchStart);
                // Fewer separators than requested segments: the whole value is the path base, e.g.
                // "/foo/bar" with count 3.
                if (location < 0)
                {
                    return (value, "");
                }
                separatorIndex = location;
                searchStart = location + 1;
            }
            // The split falls at the last separator found, which stays with path: "/foo/" with
            // count 1 gives "/foo" and "/".
            return (value.Left(separatorIndex), value.Substring(separatorIndex));
        }
    }
}
