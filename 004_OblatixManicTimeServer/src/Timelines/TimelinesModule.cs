using Autofac;
using Oblatix.ManicTime.Server.Timelines.Legacy;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Timelines;

public class TimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<TimelineServiceHelper>().InstancePerLifetimeScope();

        builder.RegisterType<LegacyTimelineDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
    }
}
