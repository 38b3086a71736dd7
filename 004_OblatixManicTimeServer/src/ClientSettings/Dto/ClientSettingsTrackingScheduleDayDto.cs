/*
 * One day of the tracking schedule: a day number and its enabled time ranges.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsTrackingScheduleDayDto
    {
        public int DayOfWeek { get; set; }
        public ClientSettingsTrackingScheduleDayTrackingEnabledDto[] TrackingEnabled { get; set; }
    }
}
