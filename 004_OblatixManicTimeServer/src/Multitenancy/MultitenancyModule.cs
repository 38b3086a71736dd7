/*
 * Registers the multitenancy settings, the tenant accessor and the tenant scope factory as
 * container-wide singletons, so every resolution shares one instance of each.
 */
using Autofac;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.Multitenancy
{
    public class MultitenancyModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
            builder.RegisterType<TenantAccessor>().SingleInstance();
            builder.RegisterType<TenantScopeFactory>().SingleInstance();
        }
    }
}
