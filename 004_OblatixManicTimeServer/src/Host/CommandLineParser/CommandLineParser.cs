/*
 * Turns a raw argument array into a command plus a case-insensitive map of recognized switches.
 * The first argument is always the command. Later arguments are matched against a fixed list of
 * switch definitions, and unrecognized ones are skipped without error. A switch that takes a value
 * consumes the argument after it, and a flag switch stores an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Host.CommandLineParser
{
    public class CommandLineParser
    {
        /// <summary>
        /// Each property builds a new instance on every access, so switches are matched by name and
        /// never by reference.
        /// </summary>
        public static CommandLineParameter NoAdminParam => new("-noadmin", false);
        public static CommandLineParameter UsernameParam => new("-u", true);
        public static CommandLineParameter PasswordParam => new("-p", true);
        public static CommandLineParameter WaitParam => new("-wait", false);
        public static CommandLineParameter ConsoleOutputParam => new("-f", true);

        private static readonly CommandLineParameter[] _parameters = { UsernameParam, PasswordParam, WaitParam, ConsoleOutputParam, NoAdminParam };

        public static CommandLineParserResult Parse(string[] args)
        {
            // An empty argument array yields null rather than an empty result, so callers must
            // check for null.
            if (args.Length < 1)
            {
                return null;
            }

            var command = args[0];
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Parse command line parameters
            int i = 1;
            while (i < args.Length)
            {
                var paramDef = _parameters.FirstOrDefault(
                    a => a.Name.Equals(args[i], StringComparison.OrdinalIgnoreCase));

                if (paramDef != null)
                {
                    string value = null;

                    if (paramDef.HasValue)
                    {
                        // The pre-increment also steps past the value, so the loop's i++ lands on
                        // the next switch. For example, {"run","-u","bob","-wait"} stores
                        // "-u"→"bob" and "-wait"→"". The next argument is taken even if it is
                        // itself a switch. A trailing "-u" leaves value null, and the switch is
                        // dropped.
                        if (args.Length > ++i)
                        {
                            value = args[i];
                        }
                    }
                    else
                    {
                        value = string.Empty;
                    }

                    if (value != null)
                    {
                        // Only the first occurrence of a switch is kept, and later duplicates are
                        // ignored.
                        if (!parameters.ContainsKey(paramDef.Name.ToLower()))
                        {
                            parameters.Add(paramDef.Name.ToLower(), value);
                        }
                    }
                }

                i++;
            }

            return new CommandLineParserResult(command, parameters);
        }
    }
}
