/*
 * Client screenshot settings: an enabled flag, a directory, a directory size limit and how many
 * days screenshots are kept.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsScreenshotsDto
    {
        public bool? Enabled { get; set; }
        public string Dir { get; set; }
        public int? MaxEnvironmentDirSize { get; set; }
        public int? KeepDays { get; set; }
    }
}
