/*
 * Carries a client's license as a single string.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsLicensingDto
    {
        public string License { get; set; }
    }
}
