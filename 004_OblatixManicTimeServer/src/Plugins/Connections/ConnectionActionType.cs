namespace Oblatix.ManicTime.Server.Plugins.Connections;

/// <summary>What the web application does with a connection action's URL.</summary>
public enum ConnectionActionType
{
    Redirect,
    NoAction,
    Disconnected,
    Form,
    SaveToPlugin,
    ConfirmationNeeded,
    Disconnect,
    Confirm,
    Navigate,
}
