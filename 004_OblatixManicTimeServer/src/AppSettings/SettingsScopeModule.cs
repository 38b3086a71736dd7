/*
 * Autofac module that registers ServerSettingsScopesAccessor as one shared instance under both its
 * own type and ISettingsScopesAccessor.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings
{
    public class SettingsScopeModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Register ISettingsScopesAccessor
            builder
                .RegisterType<ServerSettingsScopesAccessor>()
                .AsSelf()
                .As<ISettingsScopesAccessor>()
                .SingleInstance();
            
        }

    }
}
