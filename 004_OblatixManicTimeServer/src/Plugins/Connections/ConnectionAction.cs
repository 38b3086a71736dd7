/*
 * One connection action: a name, a URL, a type and an optional warning.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections;

public record ConnectionAction(string Name, string Url, ConnectionActionType Type, string Warning = null);
