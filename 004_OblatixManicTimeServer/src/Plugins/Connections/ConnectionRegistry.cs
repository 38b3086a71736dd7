/*
 * Collects connections from the registered providers for one context. One method queries the
 * providers of a user's own connections, and the other queries the configuration providers.
 * Providers that return null contribute nothing. Both provider sets are lazy, so they are resolved
 * on first use and reused afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Plugins.Connections;

public class ConnectionRegistry
{
    private readonly Lazy<IEnumerable<IMyConnectionProvider>> _myConnectionProviders;
    private readonly Lazy<IEnumerable<IConnectionConfigurationProvider>> _configurationProviders;

    public ConnectionRegistry(Lazy<IEnumerable<IMyConnectionProvider>> myConnectionProviders,
        Lazy<IEnumerable<IConnectionConfigurationProvider>> configurationProviders)
    {
        _myConnectionProviders = myConnectionProviders;
        _configurationProviders = configurationProviders;
    }

    /// <summary>
    /// Connections keep the order in which the provider sequence is enumerated, and each call asks
    /// every provider again.
    /// </summary>
    public Connection[] GetMyConnections(ConnectionContext context) =>
        _myConnectionProviders.Value.Select(a => a.GetMyConnection(context)).Where(a => a != null).ToArray();

    public Connection[] GetConnectionsConfiguration(ConnectionContext context) =>
        _configurationProviders.Value.Select(a => a.GetConnectionConfiguration(context)).Where(a => a != null).ToArray();
}
