using Autofac;
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Timelines.Legacy;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.RecentTags;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Timelines;

public class TimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<TimelineServiceHelper>().InstancePerLifetimeScope();

        builder.RegisterType<LegacyTimelineDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();

        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<TimelinesViewHelper>().InstancePerLifetimeScope();
        builder.RegisterType<TimelineSourceRegistry>().InstancePerLifetimeScope();
        builder.RegisterType<TimelinesHandlerHelper>().InstancePerLifetimeScope();
        builder.RegisterType<TimelineHandlerHelper>().InstancePerLifetimeScope();
        builder.RegisterType<LegacyTimelineChangeGenerator>().InstancePerLifetimeScope();
        builder.RegisterType<ErrorHelper>().InstancePerLifetimeScope();
        builder.RegisterType<ServerTagTimelineService>().InstancePerLifetimeScope();
        builder.RegisterType<ServerAutoTagTimelineService>().InstancePerLifetimeScope();
        builder.RegisterType<TagService>().SingleInstance();
        builder.RegisterType<RecentTagsReport>().SingleInstance();
    }
}
