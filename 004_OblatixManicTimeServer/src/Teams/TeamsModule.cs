/*
 * Registers both team services as singletons, so the updater's lock serialises every call.
 */
using Autofac;
using JetBrains.Annotations;

namespace Oblatix.ManicTime.Server.Teams
{
    [UsedImplicitly]
    public class TeamsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TeamDeviceMemberUpdater>().SingleInstance();
            builder.RegisterType<DeviceNameChangeWatcher>().SingleInstance();
        }
    }
}
