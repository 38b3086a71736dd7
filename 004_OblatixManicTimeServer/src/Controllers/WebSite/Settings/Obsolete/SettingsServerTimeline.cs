/*
 * Identifies a timeline by its schema name and its home, and a null home means device. Includes
 * ignores case on both and applies the same default to its home argument. For example, a timeline
 * built as (x, DEVICE) matches (X, null).
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class SettingsServerTimeline
    {
        public static readonly string DefaultHome = TimelineHome.Device;

        public string SchemaName { get; }

        public string Home { get; }

        public SettingsServerTimeline(string schemaName, string home)
        {
            SchemaName = schemaName;
            Home = home ?? DefaultHome;
        }

        public bool Includes(string timelineSchemaName, string home)
        {
            if (String.Equals(SchemaName, timelineSchemaName, StringComparison.OrdinalIgnoreCase))
            {
                return String.Equals(Home, home ?? DefaultHome, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }
    }
}
