/*
 * Pairs a timeline schema name with a home path. Legacy conversion stores a null home when the
 * home equals DefaultHome.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsServerTimelineDto
    {
        public static readonly string DefaultHome = "device";
        public string SchemaName { get; set; }  // example: device
        public string Home { get; set; } // example: /:username/:name/device/:year/details
    }
}
