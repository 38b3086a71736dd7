/*
 * Builds the app-relative stylesheet path inside a folder named by the application version.
 */
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.Web;

public static class BrowserScripts
{
    public static string Css
    {
        get
        {
            return "~/" + SystemInfo.Current.ApplicationVersionString + "/styles.css";
        }
    }
}
