/*
 * Declares a provider that returns a connection configuration for a context, or null to contribute
 * none.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections;

public interface IConnectionConfigurationProvider
{
    Connection GetConnectionConfiguration(ConnectionContext context);
}
