/*
 * String names for two timeline homes; device is the default home.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public static class TimelineHome
    {
        public static readonly string Device = "device";
        public static readonly string Server = "server";
    }
}
