/*
 * Chooses the IMailSender at startup and adds it to the existing container. The web sender is used
 * when the MailingUrl setting is non-empty, and the SMTP sender otherwise.
 */
using Autofac;
using Oblatix.ManicTime.Server.Mailing.Smtp;
using Oblatix.ManicTime.Server.Mailing.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Ioc.Autofac;
using Oblatix.ManicTime.Shared.StartupServices;
using System;
using System.Threading;
using System.Threading.Tasks;
using static Oblatix.ManicTime.Server.Mailing.GlobalAppSettingsSnapshotMailingExtensions;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailingStartupService : IStartupService
    {
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IContainer _container;

        public MailingStartupService(IGlobalAppSettingsSnapshot appSettingsSnapshot, IContainer container)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
            _container = container;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // Both a null and an empty setting select the SMTP sender.
            bool useWebComponent = !string.IsNullOrEmpty(_appSettingsSnapshot.MailingUrl());

            Type mailSenderType = useWebComponent ? typeof(WebMailSender) : typeof(SmtpMailSender);

            ContainerBuilder containerBuilder = new ContainerBuilder();

            // The chosen sender is a singleton. UpdateContainer adds it to the already built
            // container, so IMailSender can be resolved only after this start has run.
            containerBuilder.RegisterType(mailSenderType).As<IMailSender>().SingleInstance();
            containerBuilder.UpdateContainer(_container);

            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
