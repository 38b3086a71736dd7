/*
 * Legacy section of two nullable flags; null means not set.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class GeneralSettingses
    {
        public bool? AllowEdit { get; set; }

        public bool? AllowExit { get; set; }
    }
}
