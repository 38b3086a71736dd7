/*
 * Takes a posted client state and passes only its stopwatch state, along with the system
 * environment stored for the current request, to ClientStateControllerHelper; the action sends no
 * response body.
 */
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Handlers.Api;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

[Route("api/clientState")]
[Authorize]
public class V3ClientStateController : Controller
{
    private readonly ClientStateControllerHelper _clientStateControllerHelper;
    private readonly RequestStore _requestStore;

    public V3ClientStateController(ClientStateControllerHelper clientStateControllerHelper, RequestStore requestStore)
    {
        _clientStateControllerHelper = clientStateControllerHelper;
        _requestStore = requestStore;
    }

    [HttpPost]
    [ApiVersion(MajorVersions.Version3)]
    public async Task Post([FromBody] V3ClientStateResource clientState)
    {
        // Only StopwatchState is read from the body, so the resource's other members have no
        // effect in this action.
        await _clientStateControllerHelper.SetClientStateAsync(clientState.StopwatchState, _requestStore.Environment);
    }
}
