/*
 * Legacy section; a non-empty DataDir becomes the settings data directory.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class PathsSettings
    {
        public string DataDir { get; set; }
    }
}
