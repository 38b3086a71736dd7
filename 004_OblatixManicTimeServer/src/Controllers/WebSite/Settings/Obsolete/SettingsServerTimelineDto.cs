/*
 * Serialisable form of SettingsServerTimeline; Create returns null for a null timeline.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class SettingsServerTimelineDto
    {
        public string SchemaName { get; set; }

        public string Home { get; set; }

        public static SettingsServerTimelineDto Create(SettingsServerTimeline timeline)
        {
            if (timeline != null)
            {
                // A home equal to the device default, case included, is written as null so only
                // other homes appear; a home of DEVICE is kept as is.
                return new SettingsServerTimelineDto()
                {
                    SchemaName = timeline.SchemaName,
                    Home = timeline.Home == SettingsServerTimeline.DefaultHome ? null : timeline.Home
                };
            }

            return null;
        }
    }
}
