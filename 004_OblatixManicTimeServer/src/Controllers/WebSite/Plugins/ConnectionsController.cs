/*
 * Serves the plugin connection endpoints under ui-api/plugins to signed-in users. Both listing
 * endpoints build the same context and hand it to the connection registry: a settings snapshot,
 * the timelines owned by the current user and the translation mapper. The configuration listing
 * first requires the ManagePlugins operation. The OAuth endpoint is open to anonymous callers and
 * sends the provider's code and state back to a local page named in the state.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Plugins;

[Authorize]
[Route("ui-api/plugins")]
public class ConnectionsController : Controller
{
    private readonly ConnectionRegistry _connectionRegistry;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ITimelineService _timelineService;
    private readonly TranslationCache _translationCache;
    private readonly RequestStore _requestStore;
    private readonly IAuthorizer _authorizer;

    public ConnectionsController(ConnectionRegistry connectionRegistry, GlobalAppSettings globalAppSettings, ITimelineService timelineService,
        TranslationCache translationCache, RequestStore requestStore, IAuthorizer authorizer)
    {
        _connectionRegistry = connectionRegistry;
        _globalAppSettings = globalAppSettings;
        _timelineService = timelineService;
        _translationCache = translationCache;
        _requestStore = requestStore;
        _authorizer = authorizer;
    }

    [HttpGet("myConnections")]
    public async Task<Connection[]> GetMyConnections(CancellationToken cancellationToken) =>
        _connectionRegistry.GetMyConnections(await GetContextAsync(cancellationToken));

    [HttpGet("connectionsConfiguration")]
    public async Task<Connection[]> GetConnectionsConfiguration(CancellationToken cancellationToken)
    {
        // The authorization check runs before any timelines or translations are loaded.
        await _authorizer.AssertAuthorizationAsync(Operation.ManagePlugins, cancellationToken);
        return _connectionRegistry.GetConnectionsConfiguration(await GetContextAsync(cancellationToken));
    }

    /// <summary>
    /// AllowAnonymous lifts the class-level Authorize for this one endpoint.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("oauth")]
    public IActionResult OAuthRedirect(string code, string state)
    {
        // The state is read as a comma-separated list whose first item is the return path; a null
        // state gives a null callback.
        var callback = state?.Split(',')[0];
        // IsLocalUrl returns false for null, empty and absolute URLs, so only paths within this
        // site get past this check; anything else gets a 400.
        if (!Url.IsLocalUrl(callback))
        {
            return BadRequest();
        }
        // The whole original state, callback included, goes back with the code as query
        // parameters. For state "/settings,abc" the browser is sent to /settings with code and
        // state "/settings,abc" added, URL-encoded.
        return Redirect(QueryHelpers.AddQueryString(callback, new System.Collections.Generic.Dictionary<string, string> { ["code"] = code, ["state"] = state }));
    }

    /// <summary>
    /// Only timelines whose owner is the request's current user go into the context, so both
    /// listing endpoints see just the caller's own timelines.
    /// </summary>
    private async Task<ConnectionContext> GetContextAsync(CancellationToken cancellationToken)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken);
        var translation = await _translationCache.GetTranslationAsync();
        return new ConnectionContext(_globalAppSettings.GetSnapshot(),
            timelines.Where(a => a.OwnerId == _requestStore.User.UserId).ToArray(), translation.Mapper);
    }
}
