using System;
using System.Reactive.Subjects;
using Autofac;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Shell;

/// <summary>
/// What the start itself provides: the settings of each request or task, the events that services publish
/// (one subject a type, as IObserver and IObservable) and the startup services in their order.
/// </summary>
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
        builder.RegisterGeneric(typeof(Subject<>)).As(typeof(IObserver<>), typeof(IObservable<>)).SingleInstance();
        builder.RegisterTypes(StartupServices).SingleInstance();
    }
}
