/*
 * Legacy section; its nullable flag is copied to the upgrade check.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class AutomaticVersionCheckSettings
    {
        public bool? Enabled { get; set; }
    }
}
