using System;
using Autofac;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Shell;

/// <summary>What the start itself provides: the settings of each request or task, and the startup services in their order.</summary>
public class ShellModule : Module
{
    /// <summary>The startup services, in the order that they run.</summary>
    public static readonly Type[] StartupServices =
    {
        typeof(ServerDatabaseInitializationService),
        typeof(ApiConfigurationStartupService),
    };

    protected override void Load(ContainerBuilder builder)
    {
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>().InstancePerLifetimeScope();
        builder.RegisterTypes(StartupServices).SingleInstance();
    }
}
