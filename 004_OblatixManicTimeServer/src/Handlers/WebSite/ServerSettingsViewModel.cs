/*
 * Holds the server URL and whether the UI may edit it.
 */
using Oblatix.ManicTime.Server.Host;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

public class ServerSettingsViewModel
{
    public bool IsServerUrlEditable { get; set; }
    public string? ServerUrl { get; set; }
}
