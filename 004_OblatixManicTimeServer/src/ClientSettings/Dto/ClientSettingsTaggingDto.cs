/*
 * Client tagging settings: whether login is required and a reminder interval.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsTaggingDto
    {
        public bool? LoginRequired { get; set; }
        public int? ReminderInterval { get; set; }
    }
}
