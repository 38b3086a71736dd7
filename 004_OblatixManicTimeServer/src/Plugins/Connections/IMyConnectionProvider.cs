namespace Oblatix.ManicTime.Server.Plugins.Connections;

/// <summary>A plug-in's connection as the signed-in user sees it; null when it is not set up.</summary>
public interface IMyConnectionProvider
{
    Connection GetMyConnection(ConnectionContext context);
}
