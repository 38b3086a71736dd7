/*
 * Registers the shell's services with Autofac. These are the PostgreSQL database services, the
 * settings document database, per-scope settings snapshots, generic subjects that link event
 * publishers to observers, the settings-change publisher, the startup services and the HTTP client
 * cache. StartupServices also fixes the order in which WebHostController starts those services. A
 * service must therefore come after any service whose registrations it relies on.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reactive.Subjects;
using Autofac;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TagCombinationLists;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Http.HttpRequestSending;
using Oblatix.ManicTime.Shared.Reporting;
using Shared.Storage.PostgreSql;

namespace Server.Shell;

public class ShellModule : Autofac.Module
{
    /// <summary>
    /// List order is the start order; WebHostController stops the started ones in reverse.
    /// </summary>
    public static readonly Type[] StartupServices =
    {
        typeof(ServerDatabaseInitializationService),
        typeof(MigrateFromServerSettingsToGlobalAppSettingsService),
        typeof(MigrateUserSettingsToGlobalAppSettingsService),
        // Adds IUserService: the services after it use it.
        typeof(UserConfigurationStartupService),
        typeof(AddAdministratorService),
        typeof(RemoveElapsedPasswordResetsService),
        typeof(RenameDuplicateUsernamesService),
        // Both drop the role and team entries and the leaves of deleted users, every minute.
        typeof(DeleteDeletedUserReferencesService),
        typeof(RemoveUserReferencesService),
        typeof(CreateDefaultCategoriesService),
        // Adds IMailSender (SMTP, or the web mailer of mailing.url).
        typeof(Oblatix.ManicTime.Server.Mailing.MailingStartupService),
        // Every quarter hour: the scheduled report mails (emailReporting.reports).
        typeof(Oblatix.ManicTime.Server.Mailing.MailerService),
        typeof(ApiConfigurationStartupService),
        typeof(DeviceNameChangeWatcherService),
        // Keeps the activity reports up with the timelines' changes.
        typeof(ReportService),
        typeof(TagCombinationListStartupService),
        typeof(Oblatix.ManicTime.Server.LatestVersionChecks.LatestVersionCheckTimer),
    };

    /// <summary>
    /// Only types in the PostgreSQL provider's assembly whose DatabaseServiceProvider attribute
    /// names this provider register their services.
    /// </summary>
    public const string DatabaseProvider = "PostgreSql";

    protected override void Load(ContainerBuilder builder)
    {
        // Each matching type needs a parameterless constructor for Activator.CreateInstance and
        // must implement IDatabaseServiceProvider, or the cast throws.
        foreach (var type in typeof(PostgreSqlDatabaseProvider).Assembly.GetTypes()
                     .Where(a => a.GetCustomAttribute<DatabaseServiceProviderAttribute>()?.DatabaseProvider == DatabaseProvider))
        {
            ((IDatabaseServiceProvider)Activator.CreateInstance(type)!).RegisterServices(builder);
        }
        builder.RegisterType<GlobalAppSettingsDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();

        // Each lifetime scope takes its own snapshot, so all services in one scope see one set of
        // values.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>().InstancePerLifetimeScope();
        // Each closed Subject<T> is a single instance serving as both IObserver<T> and
        // IObservable<T>, so values pushed to the observer reach the observable's subscribers.
        builder.RegisterGeneric(typeof(Subject<>)).As(typeof(IObserver<>), typeof(IObservable<>)).SingleInstance();
        // Registered as IStartable, so Autofac calls Start when the container is built.
        builder.RegisterType<ServerSettingsChangedPublisher>().As<IStartable>().SingleInstance();
        // Registered as themselves so WebHostController can resolve each one by its type.
        builder.RegisterTypes(StartupServices).SingleInstance();
        // The outgoing HTTP clients (http.hostMap), the plug-ins' too.
        builder.RegisterType<HttpRequestSenderCache>().AsSelf().As<System.Net.Http.IHttpClientFactory>().SingleInstance();
    }
}
