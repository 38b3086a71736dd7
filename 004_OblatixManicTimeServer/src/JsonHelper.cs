using System;

namespace Oblatix.ManicTime.Server
{
    /// <summary>The web application's times: milliseconds from 1970-01-01 of the clock time (the local time read as if it were UTC).</summary>
    public static class JsonHelper
    {
        public static long ToJsonDateTime(DateTimeOffset time) => (long)(time.DateTime - DateTime.UnixEpoch).TotalMilliseconds;

        public static DateTime FromJsonDateTime(long milliseconds) => DateTime.SpecifyKind(DateTime.UnixEpoch.AddMilliseconds(milliseconds), DateTimeKind.Unspecified);
    }
}
