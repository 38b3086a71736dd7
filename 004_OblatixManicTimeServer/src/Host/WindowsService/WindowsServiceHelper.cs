/*
 * Manages this server as a Windows service: it installs, uninstalls, starts and stops it through
 * the Service Control Manager, and runs the process under the service dispatcher. Every method
 * looks the service up by one shared static name, which Initialize may replace from app settings,
 * so Initialize should run first. Uninstall, Start and Stop first read the service's registered
 * ImagePath from the registry. They refuse to act when a service of that name points to an
 * executable in another directory. Start installs the service when it is missing, and reinstalls
 * it when its registered command line still carries a legacy switch.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.Win32;

using Oblatix.ManicTime.Shared.AppSettings;
using Server.Shell;
using TimeoutException = System.ServiceProcess.TimeoutException;

namespace Oblatix.ManicTime.Server.Host.WindowsService
{
    [SupportedOSPlatform("windows")]
    public static class WindowsServiceHelper
    {
        /// <summary>
        /// Initialize may replace this value, and every lookup below uses its current value.
        /// </summary>
        public static string ServiceName = "ManicTime Server";

        public static void Initialize(GlobalAppSettings appSettings)
        {
            // Keeps the current name when the setting is absent (null).
            ServiceName = appSettings.GetSnapshot(null, false)
                .Get<string>("service.name") ?? ServiceName;
        }

        public static bool IsInstalled()
        {
            // Exact, case-sensitive comparison against every service on the machine.
            return ServiceController.GetServices().Any(a => a.ServiceName == ServiceName);
        }

        public static bool IsRunning()
        {
            // Reading Status for a name that is not registered throws, which is why Uninstall
            // checks IsInstalled before calling this.
            using var serviceController = new ServiceController(ServiceName);

            return serviceController.Status == ServiceControllerStatus.Running;
        }

        /// <summary>
        /// Returns false only when a registered service points to an existing file outside this
        /// assembly's directory. A null info, or a registered path that no longer exists, counts as
        /// ours. For example, "C:\Old\ManicTimeServer.exe" against "C:\New" normalizes to "C:\OLD"
        /// versus "C:\NEW" and fails.
        /// </summary>
        internal static bool VerifyServiceOwner(WindowsServiceInfo info)
        {
            var mtDir = Path.GetDirectoryName(MainAssembly.Current.Location);

            if (info != null && File.Exists(info.Path) && !info.PathEquals(mtDir))
            {
                ConsoleWriter.Error($"{ServiceName} has already been installed in a different location.{Environment.NewLine}You can use the following command to uninstall it:{Environment.NewLine}{info.Path} uninstall");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers ManicTimeServer.exe from this assembly's directory with the single argument
        /// "service". Returns false both when the service is already installed and when
        /// registration fails.
        /// </summary>
        public static bool Install()
        {
            if (IsInstalled())
            {
                ConsoleWriter.Error($"{ServiceName} service already installed.");
            }
            else
            {
                var serverDirectory = Path.GetDirectoryName(MainAssembly.Current.Location);

                var manicTimeExePath = Path.Combine(serverDirectory, "ManicTimeServer.exe");

                var cmdLine = "service";

                Console.WriteLine($"Installing {ServiceName} service...");

                if (ServiceControlUtility.Install(ServiceName, manicTimeExePath, cmdLine, true))
                {
                    ConsoleWriter.Success($"{ServiceName} service installed successfully.");

                    return true;
                }
                else
                {
                    ConsoleWriter.Error($"Error installing {ServiceName} service.");
                }
            }

            return false;
        }

        /// <summary>
        /// A service that is not installed counts as success (true) after the message, so the
        /// uninstall-then-install sequence in Start can continue.
        /// </summary>
        public static bool Uninstall()
        {
            var info = GetManicTimeWindowsServiceInfo();

            if (!VerifyServiceOwner(info))
            {
                return false;
            }

            if (!IsInstalled())
            {
                ConsoleWriter.Error($"{ServiceName} service is not installed.");

                return true;
            }

            // The service is stopped before removal, and Stop's result is ignored, so the
            // uninstall is attempted even if stopping timed out.
            if (IsRunning())
            {
                Stop();
            }

            ConsoleWriter.Info($"Uninstalling {ServiceName} service...");

            if (!ServiceControlUtility.Uninstall(ServiceName))
            {
                ConsoleWriter.Error($"Error uninstalling {ServiceName} service.");

                return false;
            }

            ConsoleWriter.Success($"{ServiceName} service uninstalled successfully.");

            return true;
        }

        public static bool Start()
        {
            var info = GetManicTimeWindowsServiceInfo();

            if (!VerifyServiceOwner(info))
            {
                return false;
            }

            // Make sure that service is installed
            if (!IsInstalled() && !Install())
            {
                // Reached only when the service was missing and Install failed, because the ||
                // operator runs Install only for a missing service.
                return false;
            }

            using var serviceController = new ServiceController(ServiceName);

            // An already-running service returns true here, before its command line is checked for
            // the legacy switch.
            if (serviceController.Status == ServiceControllerStatus.Running)
            {
                ConsoleWriter.Error($"{ServiceName} service is already running.");

                return true;
            }

            // Reinstall if service contains old command line parameter (#11166)
            if (info != null && info.CommandLineParams.Contains("--additionalprobingpath"))
            {
                ConsoleWriter.Info($"{ServiceName} service contains legacy command line parameters. Cmd:'{info.CommandLineParams}'.");
                ConsoleWriter.Info($"{ServiceName} service reinstalling...");

                // Uninstall stops the service before removing it, and Install then registers it
                // again with the current "service" argument. Either failure aborts the start.
                if (!Uninstall() || !Install())
                {
                    return false;
                }
            }

            Console.WriteLine($"Starting {ServiceName} service...");

            serviceController.Start();

            try
            {
                // Waits up to 30 seconds. On timeout, failure is reported, but the start request
                // already sent is not withdrawn.
                serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
            catch (TimeoutException)
            {
                ConsoleWriter.Error($"{ServiceName} service did not start.");

                return false;
            }

            ConsoleWriter.Success($"{ServiceName} service started successfully.");

            return true;
        }

        public static bool Stop()
        {
            var info = GetManicTimeWindowsServiceInfo();

            if (!VerifyServiceOwner(info))
            {
                return false;
            }

            // A service that is not installed counts as success, as in Uninstall.
            if (!IsInstalled())
            {
                ConsoleWriter.Error($"{ServiceName} service is not installed.");

                return true;
            }

            using var serviceController = new ServiceController(ServiceName);

            if (serviceController.Status == ServiceControllerStatus.Stopped)
            {
                Console.WriteLine($"{ServiceName} service is already stopped.");

                return true;
            }

            ConsoleWriter.Info($"Stopping {ServiceName} service...");

            serviceController.Stop();

            try
            {
                // Same 30-second limit as Start. On timeout, the caller gets false.
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            catch (TimeoutException)
            {
                ConsoleWriter.Error($"{ServiceName} service did not stop.");

                return false;
            }

            ConsoleWriter.Success($"{ServiceName} service stopped successfully.");

            return true;
        }

        /// <summary>
        /// ServiceBase.Run blocks and hands the process to the service dispatcher, so this is meant
        /// for a process launched by the Service Control Manager.
        /// </summary>
        public static void Run(WebHostController controller)
        {
            ServiceBase.Run(new WebHostService(controller));
        }

        /// <summary>
        /// Any exception from the registry read or path parsing is logged and turned into null,
        /// which VerifyServiceOwner treats as having no conflicting installation.
        /// </summary>
        private static WindowsServiceInfo GetManicTimeWindowsServiceInfo()
        {
            try
            {
                return GetWindowsServiceCommandLine(ServiceName, "ManicTimeServer.exe");
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);

                return null;
            }
        }

        /// <summary>
        /// Parsed registry entry: the executable path split from the rest of ImagePath, plus the
        /// assembly version, or null when it cannot be read.
        /// </summary>
        internal class WindowsServiceInfo
        {
            public string Name { get; }
            public string Path { get; }
            public string CommandLineParams { get; }
            public Version Version { get; }

            public WindowsServiceInfo(string name, string path, string commandLineParams, Version version)
            {
                Name = name;
                Path = path;
                CommandLineParams = commandLineParams;
                Version = version;
            }

            public bool PathEquals(string path)
            {
                return PathEquals(Path, path);
            }

            /// <summary>
            /// Two nulls are equal, and a single null is not. If either side is a directory, both
            /// sides are reduced to directories, so a file path equals its containing folder.
            /// GetAttributes throws for a path that does not exist.
            /// </summary>
            private static bool PathEquals(string pathA, string pathB)
            {
                if (pathA == null || pathB == null)
                {
                    return pathA == pathB;
                }

                bool isDirectory = File.GetAttributes(pathA).HasFlag(FileAttributes.Directory) ||
                                  File.GetAttributes(pathB).HasFlag(FileAttributes.Directory);

                return NormalizePath(pathA, isDirectory) == NormalizePath(pathB, isDirectory);
            }

            private static string NormalizePath(string path, bool isDir)
            {
                // Resolves the full path, trims trailing separators and upper-cases it, so
                // "c:\Srv\" and "C:\SRV" compare equal.
                var unifiedPath = System.IO.Path.GetFullPath(new Uri(path).LocalPath)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar).ToUpperInvariant();

                // When compared against a directory, a file is cut back to its folder. For
                // example, "C:\SRV\MANICTIMESERVER.EXE" becomes "C:\SRV".
                if (isDir && !File.GetAttributes(path).HasFlag(FileAttributes.Directory))
                {
                    // Normalize file to dir
                    return System.IO.Path.GetDirectoryName(unifiedPath);
                }

                return unifiedPath;
            }
        }

        /// <summary>
        /// Reads ImagePath from the service's registry key and splits it at the last occurrence of
        /// exeName into an executable path and argument text. Returns null when the key, the value
        /// or the exe name is missing.
        /// </summary>
        private static WindowsServiceInfo GetWindowsServiceCommandLine(string serviceName, string exeName)
        {
            using var servicesKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            using var serviceKey = servicesKey?.OpenSubKey(serviceName);
            string exePath = serviceKey?.GetValue("ImagePath")?.ToString();

            if (exePath == null)
            {
                return null;
            }

            // Keeps only a leading quoted section: "\"C:\Srv\ManicTimeServer.exe\" service"
            // becomes "C:\Srv\ManicTimeServer.exe". An unquoted value does not match and passes
            // through unchanged.
            string exePathWithoutEnclosedChars = Regex.Replace(exePath, @"^""([^""]*)"".*$", "$1");

            int exeEndIndex =
                exePathWithoutEnclosedChars.LastIndexOf(exeName, StringComparison.OrdinalIgnoreCase);

            if (exeEndIndex < 0)
            {
                return null;
            }

            int cmdStartIndex = exeEndIndex + exeName.Length;
            string serviceExePath = exePathWithoutEnclosedChars[..cmdStartIndex];
            // Arguments are cut from the original quoted ImagePath. The 3 covers the opening
            // quote's offset, the closing quote and one space. With "C:\Srv\ManicTimeServer.exe"
            // (26 chars), arguments start at index 29 and read "service". Nothing after that gives
            // an empty string.
            int cmdLineStartIndex = cmdStartIndex + 3; // Extra \" chars
            string cmdLine = exePath.Length > cmdLineStartIndex
                ? exePath.Substring(cmdLineStartIndex, exePath.Length - cmdLineStartIndex)
                : string.Empty;

            Version version = null;

            try
            {
                // GetAssemblyName throws for a missing file or one that is not a .NET assembly,
                // and the version then stays null.
                version = AssemblyName.GetAssemblyName(serviceExePath).Version;
            }
            catch
            {
                // Ignore
            }

            return new WindowsServiceInfo(serviceName, serviceExePath, cmdLine, version);
        }
    }
}
