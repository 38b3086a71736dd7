/*
 * Holds the parse outcome: the leading command, and the recognized switches keyed by their
 * lower-cased name including the dash, such as "-u".
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Host.CommandLineParser
{
    public class CommandLineParserResult
    {
        public string Command { get; }
        public Dictionary<string, string> Parameters { get; }

        public CommandLineParserResult(string command, Dictionary<string, string> parameters)
        {
            Command = command;
            Parameters = parameters;
        }
    }
}
