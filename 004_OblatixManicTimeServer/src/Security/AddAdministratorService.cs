/*
 * Picks which security service will run at startup from the configured authentication type,
 * choosing once at construction. Starting is forwarded to that service, and stopping does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security
{
    public class AddAdministratorService : IStartupService
    {
        private readonly ISecurityService _securityService;

        public AddAdministratorService(
		    IGlobalAppSettingsSnapshot globalAppSettingsSnapshot,
            Func<ManicTimeSecurity> createManicTimeSecurity,
            Func<WindowsSecurity> createWindowsSecurity = null)
        {
            var authenticationType = globalAppSettingsSnapshot.AuthenticationType();
            // Only the exact string "ManicTime" selects the ManicTime service. Any other value
            // falls through to Windows security.
            if (authenticationType == "ManicTime")
            {
                _securityService = createManicTimeSecurity();
            }
            else
            {
                // Construction itself throws if no Windows factory was injected or the process is
                // not running on Windows.
                if (createWindowsSecurity is null || !OperatingSystem.IsWindows())
                {
                    throw new InvalidOperationException("Windows Security is supported only on Windows");
                }

                _securityService = createWindowsSecurity();
            }
		}

		public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			return await _securityService.StartAsync(cancellationToken).ConfigureAwait(false);
		}

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }
    }
}
