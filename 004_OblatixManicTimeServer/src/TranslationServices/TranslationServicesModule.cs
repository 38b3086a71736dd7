using Autofac;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.ManicTime.Server.TranslationServices
{
    public class TranslationServicesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Every registration here is a singleton, so one instance is shared per container.
            builder.RegisterType<TranslationDirProvider>().As<ITranslationDirProvider>().SingleInstance();
            builder.RegisterType<TranslationService>().SingleInstance();
            builder.RegisterType<TranslationCache>().SingleInstance();
            builder.RegisterType<LanguagesEnumerator>().SingleInstance();
            // The plug-ins' translations.
            builder.RegisterType<PluginManager>().SingleInstance();
        }
    }
}
