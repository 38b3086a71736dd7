/*
 * A plugin connection: a name, a description and its actions.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections;

public record Connection(string Name, string Description, ConnectionAction[] Actions);
