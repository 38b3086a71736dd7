/*
 * Turns the raw command line and the parsed command into the values startup reads: the command,
 * the addadmin and initdb flags, the admin name and password, and the no-admin switch. A null
 * parse result counts as no command and no parameters, so both flags are false and Username and
 * Password are null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Host.CommandLineParser;

namespace Oblatix.ManicTime.Server;

public class ServerStartupArguments
{
    public ServerStartupArguments(string[] commandLineArguments, CommandLineParserResult parsed)
    {
        // ASP.NET's host reads only its own --key=value arguments; the command and its -u -p -f are ours.
        CommandLineArguments = commandLineArguments.Where(a => a.StartsWith("--")).ToArray();
        Command = parsed?.Command ?? string.Empty;
        var parameters = parsed?.Parameters ?? new Dictionary<string, string>();
        // Comparison ignores case, so "AddAdmin" and "ADDADMIN" both set the flag.
        AddAdmin = Command.Equals("addadmin", StringComparison.OrdinalIgnoreCase);
        InitDb = Command.Equals("initdb", StringComparison.OrdinalIgnoreCase);
        Username = parameters.GetValueOrDefault(CommandLineParser.UsernameParam.Name);
        Password = parameters.GetValueOrDefault(CommandLineParser.PasswordParam.Name);
        NoAdmin = parameters.ContainsKey(CommandLineParser.NoAdminParam.Name);
    }

    public string[] CommandLineArguments { get; }
    public string Command { get; }
    public bool AddAdmin { get; }
    public string Username { get; }
    public string Password { get; }
    public bool NoAdmin { get; }
    public bool InitDb { get; }

    public bool TestMode { get; set; }
}
