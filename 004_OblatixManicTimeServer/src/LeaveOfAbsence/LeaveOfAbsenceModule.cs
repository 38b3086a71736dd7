/*
 * Registers the leave and leave-type databases as single shared instances, also exposed as
 * IDocumentDatabase, and the leave service and leave controller service as one instance per
 * lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Leave;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
	public class LeaveOfAbsenceModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<LeaveDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
			builder.RegisterType<LeaveService>().InstancePerLifetimeScope();
			builder.RegisterType<LeaveTypeDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
			builder.RegisterType<LeaveControllerService>().InstancePerLifetimeScope();
		}
	}
}
