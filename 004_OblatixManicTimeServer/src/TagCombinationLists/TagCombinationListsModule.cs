/*
 * Registers the tag combination list types with Autofac. The scheduler, watcher, cache and
 * document databases are single instances shared by all scopes, and the databases are also exposed
 * as IDocumentDatabase. The service, file updater and controller helper get one instance per
 * lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.TagCombinationLists;

public class TagCombinationListsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<TagCombinationListService>().InstancePerLifetimeScope();
        builder.RegisterType<TagCombinationListFileUpdater>().InstancePerLifetimeScope();
        builder.RegisterType<TagCombinationListFileUpdateScheduler>().SingleInstance();
        builder.RegisterType<TagCombinationListFileWatcher>().SingleInstance();
        builder.RegisterType<TagCombinationListCache>().SingleInstance();
        builder.RegisterType<TagCombinationListControllerHelper>().InstancePerLifetimeScope();
        builder.RegisterType<TagCombinationListDocumentDatabases>().AsSelf().As<IDocumentDatabase>().SingleInstance();
    }
}
