/*
 * Callback outcome: a non-null ErrorMessage means failure, and Session may then be null.
 */
namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

public record CallbackHandlerResult(AuthenticationSession Session, AuthenticationTokens Tokens, string ErrorMessage);
