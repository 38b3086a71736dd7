/*
 * Registers the analytics services with Autofac. SingleInstance types share one instance for the
 * whole container, while InstancePerLifetimeScope types get one instance per scope.
 * ActiveDaysReport depends on AnalyticsService, so both are registered per scope; a
 * single-instance ActiveDaysReport would keep whichever AnalyticsService it was first built with.
 */
using Autofac;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroups;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;
using Oblatix.ManicTime.Shared.Timesheets;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
	public class AnalyticsModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<WorkFreeDayService>().SingleInstance();
			builder.RegisterType<RangeServiceProvider>().SingleInstance();
			builder.RegisterType<ActiveTimeReport>().SingleInstance();
			builder.RegisterType<LastActiveTimeReport>().SingleInstance();
			builder.RegisterType<UntaggedTimeReports>().SingleInstance();
			// AnalyticsService reads the current user from RequestStore, so each scope resolves
			// its own instance.
			builder.RegisterType<AnalyticsService>().InstancePerLifetimeScope();
			builder.RegisterType<ActiveDaysReport>().InstancePerLifetimeScope();
			builder.RegisterType<TopGroupsReports>().SingleInstance();
			builder.RegisterType<TagReports>().SingleInstance();
			builder.RegisterType<TopGroupsReportService>().InstancePerLifetimeScope();
			builder.RegisterType<CategoriesReportService>().InstancePerLifetimeScope();
			builder.RegisterType<TimeSheetActivityReader>().SingleInstance();
			builder.RegisterType<MTGrammarWrapper>().SingleInstance();
			// One TimesheetDatabase instance serves both ITimesheetDatabase and IDocumentDatabase.
			builder.RegisterType<TimesheetDatabase>().As<ITimesheetDatabase>().As<IDocumentDatabase>().SingleInstance();
		}
	}
}
