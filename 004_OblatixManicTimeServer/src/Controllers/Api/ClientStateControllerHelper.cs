/*
 * Records a user's stopwatch state for one system environment in a shared ClientStateContainer,
 * keyed by the user of the current request. If the authorizer reports the ModifyNotAllowed
 * operation, the update is skipped.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientStates;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.Controllers.Api
{
    public class ClientStateControllerHelper
    {
        private readonly ClientStateContainer _clientStateContainer;
        private readonly RequestStore _requestStore;
        private readonly IAuthorizer _authorizer;

        public ClientStateControllerHelper(ClientStateContainer clientStateContainer,
            RequestStore requestStore,
            IAuthorizer authorizer)
        {
            _clientStateContainer = clientStateContainer;
            _requestStore = requestStore;
            _authorizer = authorizer;
        }

        public async Task SetClientStateAsync(StopwatchStateResource stopwatchStateResource,
            SystemEnvironment environment)
        {
            // A true result here means the caller may not modify data, so the method returns
            // silently without storing anything. The check is passed CancellationToken.None and
            // cannot be cancelled.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            {
                return;
            }

            // The user id comes from the per-request store, so the state is always filed under the
            // caller and never under a user named in the payload.
            _clientStateContainer.Set(_requestStore.User.UserId, environment, stopwatchStateResource);
        }
    }
}
