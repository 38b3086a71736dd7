/*
 * Converts between times and milliseconds since the Unix epoch. Offsets are ignored: 10:00+02:00
 * gives the same number as 10:00 UTC, and results come back with an unspecified kind.
 */
using System;

namespace Oblatix.ManicTime.Server
{
    public static class JsonHelper
    {
        public static long ToJsonDateTime(DateTimeOffset time) => (long)(time.DateTime - DateTime.UnixEpoch).TotalMilliseconds;

        public static DateTime FromJsonDateTime(long milliseconds) => DateTime.SpecifyKind(DateTime.UnixEpoch.AddMilliseconds(milliseconds), DateTimeKind.Unspecified);
    }
}
