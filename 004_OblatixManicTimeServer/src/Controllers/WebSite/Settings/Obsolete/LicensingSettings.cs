/*
 * Legacy section; a non-empty license string becomes the settings license.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class LicensingSettings
    {
        public string License { get; set; }
    }
}
