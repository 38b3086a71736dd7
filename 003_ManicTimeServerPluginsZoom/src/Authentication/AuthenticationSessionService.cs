/*
 * Runs the browser side of Zoom's authorization-code flow. StartSession stores the session under a
 * fresh state key and returns the authorize URL carrying that key. When Zoom redirects back,
 * HandleCallbackAsync looks the state up, removes it and trades the code for tokens. The session
 * store is held in this instance, so both calls must reach the same instance.
 */
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ManicTime.Server.Plugins.Zoom.Authentication;

public class AuthenticationSessionService
{
    private readonly AuthenticationApi _authenticationApi;
    private readonly ILogger<AuthenticationSessionService> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ConnectionUrls _connectionUrls;

    /// <summary>
    /// Pending sessions keyed by state, created with a one-hour expiration time.
    /// </summary>
    private readonly LruCache<string, AuthenticationSession> _sessions =
        new(expirationTime: TimeSpan.FromHours(1));

    public AuthenticationSessionService(AuthenticationApi authenticationApi,
        ILogger<AuthenticationSessionService> logger,
        IHttpContextAccessor httpContextAccessor,
        ConnectionUrls connectionUrls)
    {
        _authenticationApi = authenticationApi;
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        _connectionUrls = connectionUrls;
    }

    public string StartSession(AuthenticationSession session)
    {
        var sessionKey = GetSessionKey();

        _sessions.Add(sessionKey, session);

        return
            $"https://zoom.us/oauth/authorize?response_type=code&client_id={session.Configuration.ClientId}&redirect_uri={session.Configuration.RedirectUri}&state={sessionKey}";
    }

    /// <summary>
    /// Needs a current HTTP request. The key is the callback path under the request's base path, a
    /// comma and a new GUID, so each call yields a distinct key.
    /// </summary>
    private string GetSessionKey()
    {
        if (_httpContextAccessor.HttpContext == null)
            throw new InvalidOperationException("HttpContext not set");

        var callbackUrl = _httpContextAccessor.HttpContext.Request.PathBase
            .Add($"/{_connectionUrls.ApiAction("callback")}");

        return $"{callbackUrl},{Guid.NewGuid()}";
    }

    public async Task<CallbackHandlerResult> HandleCallbackAsync(
        string state,
        string authorizationCode,
        CancellationToken cancellationToken)
    {
        // Removing the session on lookup makes each state usable once; a repeated callback finds
        // nothing.
        AuthenticationSession session = null;
        if (_sessions.TryGetValue(state, out session))
            _sessions.Remove(state);

        try
        {
            if (session == null)
                return new CallbackHandlerResult(Session: null,
                    Tokens: null,
                    ErrorMessage: "Could not find session with state: " + state);

            var tokens = await _authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(
                session.Configuration.ClientId,
                session.Configuration.ClientSecret,
                session.Configuration.RedirectUri,
                authorizationCode, cancellationToken);
            return new CallbackHandlerResult(session, tokens, ErrorMessage: null);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error handling callback from Zoom");
            return new CallbackHandlerResult(session, Tokens: null, e.Message);
        }
    }
}
