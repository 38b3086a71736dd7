/*
 * Installs and removes Windows services by running sc.exe through cmd.exe, echoing the command
 * line and the child's output to the console. Install and Uninstall both go through one builder
 * that assembles the sc arguments, and success is reported only as a zero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Oblatix.ManicTime.Server.Host.WindowsService
{
    public static class ServiceControlUtility
    {
        public static bool Install(string serviceName, string executablePath, string executableParams, bool startupTypeAutomatic)
        {
            // An empty start type is dropped by the builder, so a non-automatic install adds no
            // start= argument and sc applies its own default.
            return RunServiceControlUtility("create", serviceName, executablePath, executableParams, startupTypeAutomatic ? "auto" : "");
        }

        public static bool Uninstall(string serviceName)
        {
            return RunServiceControlUtility("delete", serviceName);
        }

        private static bool RunServiceControlUtility(string operation, string serviceName, string executablePath = null, string executableParams = null, string startType = null)
        {
            try
            {
                var argumentsBuilder = new StringBuilder();

                argumentsBuilder.AppendFormat(" {0} \"{1}\"", operation, serviceName);

                if (!string.IsNullOrEmpty(executablePath))
                {
                    // The executable path is wrapped in escaped quotes so spaces survive inside
                    // the outer binpath quotes; for example C:\Svc\app.exe with params --run gives
                    // binpath= "\"C:\Svc\app.exe\" --run".
                    string operationSpecificParams = "\\\"" + executablePath + "\\\"" +
                                        (!string.IsNullOrEmpty(executableParams) ? " " + executableParams : string.Empty);

                    argumentsBuilder.AppendFormat(" binpath= \"{0}\"", operationSpecificParams);
                }

                if (!string.IsNullOrEmpty(startType))
                {
                    argumentsBuilder.AppendFormat(" start= \"{0}\"", startType);
                }

                var scPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe");
                var scArguments = argumentsBuilder.ToString();
                var cmdArguments = $"/c \"{scPath}\" \"{scArguments}\"";
                var exitCode = StartProcessAndWriteOutputToConsole("cmd.exe", cmdArguments);
                return exitCode == 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // The exception is written to the console and then rethrown, so callers still see
                // the failure rather than a false result.
                throw;
            }
        }

        public static int StartProcessAndWriteOutputToConsole(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            Console.WriteLine("{0} {1}", startInfo.FileName, startInfo.Arguments);
            using var process = Process.Start(startInfo);
            while (true)
            {
                // Reading one character at a time echoes output as it arrives; -1 means the child
                // closed its output stream.
                var x = process.StandardOutput.Read();
                if (x == -1) break;
                Console.Write((char)x);
            }

            // Output is drained before waiting, so a full pipe buffer cannot leave the child
            // blocked while this waits for it to exit.
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
