/*
 * At startup, replaces the minimum and maximum supported API versions held in ApiHelper's shared
 * static properties with values from the global app settings. It keeps the current value when a
 * setting reads as null. Stopping does nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Controllers.Api
{
    public class ApiConfigurationStartupService : IStartupService
    {
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

        public ApiConfigurationStartupService(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // Reading as int? lets a null result fall back through ?? to the value already set.
            // For example, if only api.maxSupportedVersion is 5, the maximum becomes 5 and the
            // minimum stays unchanged.
            ApiHelper.MinSupportedApiVersion = _appSettingsSnapshot.Get<int?>("api.minSupportedVersion") ??
                                               ApiHelper.MinSupportedApiVersion;
            ApiHelper.MaxSupportedApiVersion = _appSettingsSnapshot.Get<int?>("api.maxSupportedVersion") ??
                                               ApiHelper.MaxSupportedApiVersion;
            return Task.FromResult(StartupServiceStartResult.Initialized);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
