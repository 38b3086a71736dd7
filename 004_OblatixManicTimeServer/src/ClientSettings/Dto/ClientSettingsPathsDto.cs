/*
 * Carries the client's data directory path as a string.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsPathsDto
    {
        public string DataDir { get; set; }
    }
}
