/*
 * Holds the two strings used to mark an environment as visible or hidden.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.EnvironmentDisplay
{
    public static class EnvironmentVisibility
    {
        public static string Visible = "visible";

        public static string Hidden = "hidden";
    }
}
