/*
 * One time range in which tracking is on, with its start and end kept as strings.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsTrackingScheduleDayTrackingEnabledDto
    {
        public string StartTimeOfDay { get; set; }
        public string EndTimeOfDay { get; set; }
    }
}
