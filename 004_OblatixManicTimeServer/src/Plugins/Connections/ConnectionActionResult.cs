/*
 * Holds an action type together with a URL.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections;

public record ConnectionActionResult(ConnectionActionType Type, string Url);
