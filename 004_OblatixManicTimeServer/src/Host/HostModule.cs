using Autofac;

namespace Oblatix.ManicTime.Server.Host
{
    public class HostModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<RequestStore>()
                .InstancePerLifetimeScope();
        }
    }
}
