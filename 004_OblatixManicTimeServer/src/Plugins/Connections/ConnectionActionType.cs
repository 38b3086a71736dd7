/*
 * Enumerates the action kinds that plugin connections use, from redirects and forms to
 * disconnecting.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections;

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
