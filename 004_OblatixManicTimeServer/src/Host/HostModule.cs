/*
 * Autofac module for host services: a request store shared within each lifetime scope, one
 * container-wide logger factory that writes to the console and to a file logger configured from
 * the global app settings, and typed loggers built on that factory.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Host
{
    public class HostModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<RequestStore>()
                .InstancePerLifetimeScope();

            // Loggers for the services of the container itself (the web host's requests have ASP.NET's).
            builder.Register(a => LoggerFactory.Create(b => b.AddConsole().AddFileLogger(a.Resolve<GlobalAppSettings>(), "ManicTimeServer")))
                .As<ILoggerFactory>().SingleInstance();
            builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
        }
    }
}
