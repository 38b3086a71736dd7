/*
 * Registers UserService as a single shared instance into the already built Autofac container when
 * startup runs, resolvable both as IUserService and as UserService. StartAsync fills a new
 * ContainerBuilder and hands it to UpdateContainer with the injected container; StopAsync does no
 * work.
 */
namespace Oblatix.ManicTime.Server.Users;

using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Builder;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Ioc.Autofac;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

public class UserConfigurationStartupService : IStartupService {
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly IContainer _container;
    public static string? DefaultProviderName { get; set; }

    public UserConfigurationStartupService(IGlobalAppSettingsSnapshot appSettingsSnapshot, IContainer container) {
        _appSettingsSnapshot = appSettingsSnapshot;
        _container = container;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken) {
        var builder = new ContainerBuilder();
        // SingleInstance means every resolution of either service type gets the same UserService
        // object.
        builder.RegisterType<UserService>().As<IUserService>().AsSelf().SingleInstance();

        builder.UpdateContainer(_container);
        return Task.FromResult(StartupServiceStartResult.Successful);
    }

    public Task StopAsync(CancellationToken cancellationToken) {
        return Task.FromResult(true);
    }
}
