/*
 * Three tag-approval levels; SettingsServer maps each to a lowercase word.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings
{
    public enum ApproveServerTagsType
    {
        None,
        Warn,
        Strict
    }
}
