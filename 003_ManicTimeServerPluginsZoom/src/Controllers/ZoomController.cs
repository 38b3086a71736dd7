/*
 * Serves the Zoom plugin's web endpoints under its ui-api route. Every endpoint requires a
 * signed-in caller except deauthorize. The configure, editconfiguration, testconnection and remove
 * endpoints first assert ManagePlugins and then pass the work on, mostly to SettingsService.
 * Connecting is a round trip: testconnection starts a session and returns a redirect action, and
 * callback later receives the code and state. The callback then resolves that session through
 * AuthenticationSessionService and either reports test success or stores the refresh token and
 * creates the user's timeline.
 */
using System.IdentityModel.Tokens.Jwt;
using ManicTime.Server.Plugins.Zoom.Authentication;
using ManicTime.Server.Plugins.Zoom.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Plugins.Connections.Forms;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace ManicTime.Server.Plugins.Zoom.Controllers;

[Authorize]
[Route("ui-api/plugins/" + ZoomModule.PluginId)]
public class ZoomController : Controller
{
    /// <summary>
    /// Gives the plugin's relative paths for the redirect endpoint, the error page and the
    /// configuration form used below.
    /// </summary>
    private readonly ConnectionUrls _connectionUrls = new(ZoomModule.PluginId);
    private readonly SettingsService _settingsService;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IE _ie;
    private readonly RequestStore _requestStore;
    private readonly IAuthorizer _authorizer;

    public ZoomController(SettingsService settingsService, AuthenticationSessionService authenticationSessionService,
        GlobalAppSettings globalAppSettings, IE ie, RequestStore requestStore, IAuthorizer authorizer)
    {
        _settingsService = settingsService;
        _authenticationSessionService = authenticationSessionService;
        _globalAppSettings = globalAppSettings;
        _ie = ie;
        _requestStore = requestStore;
        _authorizer = authorizer;
    }

    [HttpGet("configure")]
    public async Task<ConnectionForm> GetConfiguration(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ManagePlugins, cancellationToken);
        return await _settingsService.GetConfigurationFormAsync();
    }

    [HttpPost("configure")]
    public async Task<ConnectionAction> SaveConfiguration([FromBody] Configuration configuration, CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ManagePlugins, cancellationToken);
        return await _settingsService.SaveConfigurationFormAsync(configuration);
    }

    [HttpPost("editconfiguration")]
    public async Task<ConnectionAction> EditConfiguration([FromBody] Configuration configuration, CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ManagePlugins, cancellationToken);
        return await _settingsService.EditConfigurationFormAsync(configuration, cancellationToken);
    }

    [HttpPost("testconnection")]
    public async Task<ConnectionAction> TestConnection([FromBody] Configuration configuration, CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ManagePlugins, cancellationToken);
        // The redirect URI falls back to the absolute URL of the plugin's redirect endpoint when
        // the submitted configuration has none. The with-expression leaves the posted object
        // unchanged. IsTest marks the session so the callback only reports success.
        var url = _authenticationSessionService.StartSession(new AuthenticationSession(
            configuration with { RedirectUri = configuration.RedirectUri ?? Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint()) }, IsTest: true));
        return new ConnectionAction("testconnection", url, ConnectionActionType.Redirect);
    }

    [HttpPost("remove")]
    public async Task<ConnectionAction> Remove(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ManagePlugins, cancellationToken);
        return await _settingsService.RemovePluginConfigurationAndAllDataAsync(cancellationToken);
    }

    [HttpPost("oauthuri")]
    public ConnectionAction GetOAuthUri() => _settingsService.GetOAuthUriAction();

    [HttpPost("disconnect")]
    public Task<ConnectionAction> Disconnect() => _settingsService.DisconnectUserAsync();

    [HttpGet("callback")]
    public async Task<IActionResult> Callback(string code, string state, CancellationToken cancellationToken)
    {
        // Resolves the session from state and passes the code with it. An error message sends the
        // browser to the plugin's error page before any setting is written.
        var result = await _authenticationSessionService.HandleCallbackAsync(state, code, cancellationToken);
        if (result.ErrorMessage != null)
        {
            return Redirect("~/" + _connectionUrls.ErrorPage());
        }
        // Test sessions stop here and return to the configure form with testConnection=success, so
        // no token and no timeline are stored.
        if (result.Session.IsTest)
        {
            return Redirect($"~/{_connectionUrls.ConnectionsConfigurationForm("configure")}?testConnection=success");
        }

        // The refresh token is committed before the timeline is created, so it stays stored even
        // if timeline creation throws.
        using (var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken))
        {
            updater.SetZoomRefreshToken(result.Tokens.RefreshToken, _ie);
            await updater.CommitAsync(cancellationToken);
        }
        // ReadJwtToken only parses the access token. The "uid" claim becomes the Zoom user id, or
        // null when the claim is absent.
        var zoomUserId = new JwtSecurityTokenHandler().ReadJwtToken(result.Tokens.AccessToken).Claims.FirstOrDefault(a => a.Type == "uid")?.Value;
        // DeviceId and TimelineDeviceName are static members of SettingsService, so every timeline
        // created here gets the same environment values.
        var homeEnvironment = new SystemEnvironment
        {
            EnvironmentId = SettingsService.DeviceId,
            DeviceDisplayName = SettingsService.TimelineDeviceName,
            DeviceSystemName = SettingsService.TimelineDeviceName,
        };
        // The timeline is created for the user of the current request.
        await _settingsService.CreateTimelineAsync(_requestStore.User, homeEnvironment, zoomUserId, cancellationToken);
        return Redirect("~/" + ConnectionUrls.MyConnections);
    }

    /// <summary>
    /// Open to unauthenticated callers. SettingsService.Deauthorize checks the body against the
    /// first Authorization header value, and the endpoint answers 200 when that returns true and
    /// 401 otherwise.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("deauthorize")]
    public async Task<IActionResult> Deauthorize([FromBody] DeauthorizationContent content, CancellationToken cancellationToken) =>
        await _settingsService.Deauthorize(content, Request.Headers.Authorization.FirstOrDefault(), cancellationToken) ? Ok() : Unauthorized();
}
