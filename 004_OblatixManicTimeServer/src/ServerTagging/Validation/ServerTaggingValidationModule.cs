/*
 * Registers the approved-tags service per lifetime scope and both caches as single instances, so
 * cached entries outlive each scope.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.ServerTagging.Validation
{
    public class ServerTaggingValidationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ApprovedTagsService>().InstancePerLifetimeScope();
            builder.RegisterType<ApprovedTagsContainerCache>().SingleInstance();
            builder.RegisterType<ApprovedTagsCache>().SingleInstance();
        }
    }
}
