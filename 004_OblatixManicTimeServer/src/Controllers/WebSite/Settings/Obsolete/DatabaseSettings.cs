/*
 * Legacy section; a non-empty password becomes the settings password value.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class DatabaseSettings
    {
        public string Password { get; set; }
    }
}
