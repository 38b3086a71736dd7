/*
 * Holds the folder that built client files are served from; it starts as the relative name Content
 * until Initialize replaces it.
 */
using System;
using System.IO;
using System.Web;
using Autofac;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.Web;

#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS1591
public class FileServer
{
    public static string ContentFolder { get; private set; } = "Content";

    public static void Initialize(GlobalAppSettings appSettings)
    {
        // Resolved against the current directory at call time: ClientApp/dist/<version string>
        // under it.
        ContentFolder = Path.Combine(Directory.GetCurrentDirectory(), "ClientApp", "dist", SystemInfo.Current.ApplicationVersionString);
    }
}
