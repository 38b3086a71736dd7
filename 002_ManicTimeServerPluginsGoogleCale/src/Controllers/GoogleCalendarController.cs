/*
 * Web endpoints for setting up the calendar connection and finishing its OAuth sign-in. The
 * configuration endpoints check the ManagePlugins permission and then pass the work to
 * SettingsService. TestConnection starts an authorization session marked as a test and returns the
 * consent URL as a redirect action. Google then returns to Callback, which either reports the test
 * result or stores the refresh token and creates the user's calendar timeline.
 */
using ManicTime.Server.Plugins.GoogleCalendar.Authentication;
using ManicTime.Server.Plugins.GoogleCalendar.Settings;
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

namespace ManicTime.Server.Plugins.GoogleCalendar.Controllers;

/// <summary>
/// The class-level Authorize requires a signed-in user for every action here. The ManagePlugins
/// check is added separately in the configuration actions.
/// </summary>
[Authorize]
[Route("ui-api/plugins/" + GoogleCalendarModule.PluginId)]
public class GoogleCalendarController : Controller
{
    /// <summary>
    /// Built from the same plugin id that the module uses for its shared ConnectionUrls.
    /// </summary>
    private readonly ConnectionUrls _connectionUrls = new(GoogleCalendarModule.PluginId);
    private readonly SettingsService _settingsService;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IE _ie;
    private readonly RequestStore _requestStore;
    private readonly IAuthorizer _authorizer;

    public GoogleCalendarController(SettingsService settingsService, AuthenticationSessionService authenticationSessionService,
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
        // The with expression copies the record. It fills RedirectUri only when the posted value
        // is null, using the absolute URL of the plugin's redirect endpoint for this request.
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

    [HttpGet("settings")]
    public Task<ConnectionForm> GetSettings() => _settingsService.GetSettingsFormAsync();

    [HttpPost("settings")]
    public Task<ConnectionAction> SaveSettings([FromBody] SettingsForm form) => _settingsService.SaveSettingsFormAsync(form);

    [HttpGet("callback")]
    public async Task<IActionResult> Callback(string code, string state, CancellationToken cancellationToken)
    {
        var result = await _authenticationSessionService.HandleCallbackAsync(state, code, cancellationToken);
        // A non-null ErrorMessage covers both an unknown state and a failed token exchange. On
        // success Session is always set, so the later reads of Session and Tokens depend on this
        // check coming first.
        if (result.ErrorMessage != null)
        {
            return Redirect("~/" + _connectionUrls.ErrorPage());
        }
        // A test run stops here: no token is stored and no timeline is created.
        if (result.Session.IsTest)
        {
            return Redirect($"~/{_connectionUrls.ConnectionsConfigurationForm("configure")}?testConnection=success");
        }

        // The refresh token is committed before the timeline is created, so a failure in
        // CreateTimelineAsync still leaves the token stored.
        using (var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken))
        {
            updater.SetGoogleCalendarRefreshToken(result.Tokens.RefreshToken, _ie);
            await updater.CommitAsync(cancellationToken);
        }
        // The timeline's home environment uses the fixed device id and device name values from
        // SettingsService.
        var homeEnvironment = new SystemEnvironment
        {
            EnvironmentId = SettingsService.DeviceId,
            DeviceDisplayName = SettingsService.TimelineDeviceName,
            DeviceSystemName = SettingsService.TimelineDeviceName,
        };
        await _settingsService.CreateTimelineAsync(_requestStore.User, homeEnvironment, cancellationToken);
        return Redirect("~/" + ConnectionUrls.MyConnections);
    }
}
