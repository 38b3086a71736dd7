/*
 * A weekly tracking schedule held as an array of days. Days is a public field, not a property.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsTrackingScheduleDto
    {
        public ClientSettingsTrackingScheduleDayDto[] Days;
    }
}
