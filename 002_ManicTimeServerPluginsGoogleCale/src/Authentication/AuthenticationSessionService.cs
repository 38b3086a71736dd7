/*
 * Runs the OAuth authorization-code flow with Google for the calendar plugin. StartSession stores
 * a session under a new key and returns the consent URL, which carries that key as its state.
 * HandleCallbackAsync later looks up the key, removes it and exchanges the code for tokens.
 * Sessions live only in this object's in-memory cache, so the callback must reach the same process
 * that started the session.
 */
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

public class AuthenticationSessionService
{
    private readonly AuthenticationApi _authenticationApi;
    private readonly ILogger<AuthenticationSessionService> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ConnectionUrls _connectionUrls;

    /// <summary>
    /// Built with an expiration time of one hour. A callback whose session is no longer in the
    /// cache gets the not-found error.
    /// </summary>
    private readonly LruCache<string, AuthenticationSession> _sessions = new(expirationTime: TimeSpan.FromHours(1));

    public AuthenticationSessionService(AuthenticationApi authenticationApi, ILogger<AuthenticationSessionService> logger,
        IHttpContextAccessor httpContextAccessor, ConnectionUrls connectionUrls)
    {
        _authenticationApi = authenticationApi;
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        _connectionUrls = connectionUrls;
    }

    public string StartSession(AuthenticationSession session)
    {
        if (_httpContextAccessor.HttpContext == null)
            throw new InvalidOperationException("HttpContext not set");

        // The key is the request's path base plus the callback action path, then a comma and a new
        // GUID, so every call makes a different key.
        var sessionKey = $"{_httpContextAccessor.HttpContext.Request.PathBase.Add($"/{_connectionUrls.ApiAction("callback")}")},{Guid.NewGuid()}";
        _sessions.Add(sessionKey, session);

        // access_type=offline asks Google for a refresh token. prompt=consent shows the consent
        // screen again, so a refresh token is issued on repeat connections too.
        return "https://accounts.google.com/o/oauth2/v2/auth?response_type=code" +
               $"&client_id={Uri.EscapeDataString(session.Configuration.ClientId)}&redirect_uri={Uri.EscapeDataString(session.Configuration.RedirectUri)}" +
               $"&scope={Uri.EscapeDataString("https://www.googleapis.com/auth/calendar.readonly")}&access_type=offline&prompt=consent" +
               $"&state={Uri.EscapeDataString(sessionKey)}";
    }

    public async Task<CallbackHandlerResult> HandleCallbackAsync(string state, string authorizationCode, CancellationToken cancellationToken)
    {
        if (state == null || !_sessions.TryGetValue(state, out var session))
            return new CallbackHandlerResult(null, null, "Could not find session with state: " + state);

        // The session is removed before the token exchange, so a state works only once. A repeated
        // callback finds no session.
        _sessions.Remove(state);
        try
        {
            var tokens = await _authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(session.Configuration.ClientId,
                session.Configuration.ClientSecret, session.Configuration.RedirectUri, authorizationCode, cancellationToken).ConfigureAwait(false);
            return new CallbackHandlerResult(session, tokens, null);
        }
        catch (Exception e)
        {
            // On failure the result keeps the session but has no tokens, and the exception message
            // becomes the error.
            _logger.LogError(e, "Error handling callback from Google");
            return new CallbackHandlerResult(session, null, e.Message);
        }
    }
}
