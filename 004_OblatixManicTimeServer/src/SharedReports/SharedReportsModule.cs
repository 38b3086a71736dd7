/*
 * Registers one shared SharedReportsDatabase under both its own type and IDocumentDatabase, so the
 * instance that Configure prepares is the one consumers receive.
 */
using Autofac;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.SharedReports
{
	public class SharedReportsModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<SharedReportsDatabase>()
				.AsSelf()
				.As<IDocumentDatabase>()
				.SingleInstance();
		}
	}
}
