/*
 * Callback outcome; Tokens null and ErrorMessage set when handling fails.
 */
namespace ManicTime.Server.Plugins.Zoom.Authentication;

public record CallbackHandlerResult(
    AuthenticationSession Session,
    AuthenticationTokens Tokens,
    string ErrorMessage);
