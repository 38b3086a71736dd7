/*
 * Autofac module that registers the settings services as singletons. One ServerSettingsService
 * instance serves all four of its registered types, and both database classes register as
 * IDocumentDatabase.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public class SettingsServiceModule : Module
	{
	protected override void Load(ContainerBuilder builder)
		{
		builder.RegisterType<ServerSettingsService>().AsSelf().As<IServerSettingsService>().As<Shared.ICacheThings>().As<Shared.DocumentDb.IDocumentDatabase>().SingleInstance();

		builder.RegisterType<MigrateLegacyUserSettingsDatabase>().AsSelf().As<Shared.DocumentDb.IDocumentDatabase>().SingleInstance();

		builder.RegisterType<PredefinedSmtpProviderDic>().SingleInstance();
		}
	}
