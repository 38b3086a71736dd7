/*
 * Accepts a client's stopwatch state over PUT. It hands that state to ClientStateControllerHelper
 * together with the client environment, converted from its legacy dynamic form.
 */
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Handlers.Api.V2
{
    [Route("api/clientState")]
    [AuthorizeAttribute]
    public class ClientStateController : Controller
    {
        private readonly ClientStateControllerHelper _clientStateControllerHelper;

        public ClientStateController(ClientStateControllerHelper clientStateControllerHelper)
        {
            _clientStateControllerHelper = clientStateControllerHelper;
        }

        [HttpPut]
        [ApiVersion(MajorVersions.Version2)]
        public async Task Put([FromBody] ClientStateResource clientState)
        {
            // A null body ends the request with no action and no error.
            if (clientState == null)
            {
                return;
            }

            await _clientStateControllerHelper.SetClientStateAsync(clientState.StopwatchState, SystemEnvironment.CreateFromLegacy(clientState.ClientEnvironment));
        }
    }
}
