/*
 * Holds the report, analytics, team and settings services needed to build a mail template view
 * model. Each call hands these services to a new builder instance created for that call. The
 * per-build state goes to that instance: the report type, team, subject template, translation and
 * a fresh settings snapshot. This class holds no per-build data, so one instance can serve several
 * builds.
 */
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailTemplateViewModelInstanceBuilder
    {
        private readonly TopGroupsReportService _topGroupsReportService;
        private readonly AnalyticsService _analyticsService;
        private readonly ActiveDaysReport _activeDaysReport;
        private readonly RangeServiceProvider _rangeServiceProvider;
        private readonly TeamDatabase _teamDatabase;
        private readonly TagReports _tagReports;
        private readonly GlobalAppSettings _globalAppSettings;

        /// <summary>
        /// All services come from the constructor and are only passed on, never used directly here.
        /// </summary>
        public MailTemplateViewModelInstanceBuilder(TopGroupsReportService topGroupsReportService, AnalyticsService analyticsService,
            ActiveDaysReport activeDaysReport, RangeServiceProvider rangeServiceProvider, TeamDatabase teamDatabase, TagReports tagReports,
            GlobalAppSettings globalAppSettings)
        {
            _topGroupsReportService = topGroupsReportService;
            _analyticsService = analyticsService;
            _activeDaysReport = activeDaysReport;
            _rangeServiceProvider = rangeServiceProvider;
            _teamDatabase = teamDatabase;
            _tagReports = tagReports;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// The settings snapshot is taken on each call rather than at construction, so settings
        /// changed after this builder was created still reach the next build. The current date and
        /// forceCurrentPeriod go to the instance's BuildAsync, not to its constructor.
        /// </summary>
        public Task<MailTemplateViewModel> BuildAsync(DateTime currentDate, MailReportType reportType, int? teamId, bool forceCurrentPeriod,
            string subjectTemplate, Translation translation, CancellationToken cancellationToken) =>
            new MailTemplateViewModelBuilderInstance(_topGroupsReportService, _analyticsService, _activeDaysReport, _rangeServiceProvider, _teamDatabase,
                    _tagReports, _globalAppSettings.GetSnapshot(), translation, reportType, teamId, subjectTemplate)
                .BuildAsync(currentDate, forceCurrentPeriod, cancellationToken);
    }
}
