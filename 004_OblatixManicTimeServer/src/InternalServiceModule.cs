/*
 * Registers InternalService as the single shared IInternalService implementation in the Autofac
 * container.
 */
using Autofac;

internal class InternalServiceModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<InternalService>().As<Oblatix.ManicTime.Server.IInternalService>().SingleInstance();
    }
}
