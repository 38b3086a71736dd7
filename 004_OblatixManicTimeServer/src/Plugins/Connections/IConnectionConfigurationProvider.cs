namespace Oblatix.ManicTime.Server.Plugins.Connections;

/// <summary>A plug-in's connection as an administrator sets it up.</summary>
public interface IConnectionConfigurationProvider
{
    Connection GetConnectionConfiguration(ConnectionContext context);
}
