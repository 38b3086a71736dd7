/*
 * Registers SignalRHelper and ManicTimeClient with Autofac as singletons, so every resolve of
 * either returns one shared instance.
 */
using Autofac;
using Oblatix.ManicTime.Server.Helpers;
using Oblatix.ManicTime.Server.Model;

namespace Oblatix.ManicTime.Server
{
    internal class AutofacModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SignalRHelper>().SingleInstance();
            builder.RegisterType<ManicTimeClient>().SingleInstance();
        }
    }
}
