/*
 * Declares a provider that returns a user's own connection for a context, or null to contribute
 * none.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections;

public interface IMyConnectionProvider
{
    Connection GetMyConnection(ConnectionContext context);
}
