/*
 * Serves the signed-in user's personal dashboard through four GET endpoints: period totals for the
 * header, recent daily progress, untagged time and work history. Each endpoint takes a fresh
 * settings snapshot and resolves its target date from the optional dayDate string, falling back to
 * today. It then queries a report scoped to the user id from the request store and passes the raw
 * rows to a view model factory, which does the arithmetic. The header and progress endpoints let
 * the user's custom work-time entry override global settings field by field. Any endpoint that
 * finds no report group for the user returns null.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Leave;
using Oblatix.ManicTime.Server.Handlers.WebSite;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard
{
    [Route("ui-api/personal/dashboard")]
    public class PersonalDashboardController : Controller
    {
        /// <summary>
        /// Injected services, held for the controller's lifetime; every report query below is
        /// scoped to _requestStore.User.UserId.
        /// </summary>
        private readonly ActiveDaysReport _activeDaysReport;
        private readonly RequestStore _requestStore;
        private readonly RangeServiceProvider _rangeServiceProvider;
        private readonly UntaggedTimeReports _untaggedTimeReports;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly LeaveControllerService _leaveControllerService;

        public PersonalDashboardController(
            ActiveDaysReport activeDaysReport,
            RequestStore requestStore,
            RangeServiceProvider rangeServiceProvider,
            UntaggedTimeReports untaggedTimeReports,
            GlobalAppSettings globalAppSettings,
            LeaveControllerService leaveControllerService)
        {
            _activeDaysReport = activeDaysReport;
            _requestStore = requestStore;
            _rangeServiceProvider = rangeServiceProvider;
            _untaggedTimeReports = untaggedTimeReports;
            _globalAppSettings = globalAppSettings;
            _leaveControllerService = leaveControllerService;
        }

        /// <summary>
        /// Returns expected versus actual work time for the week, month and year that end at the
        /// resolved day.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("header")]
        public async Task<PersonalDashboardHeaderViewModel> GetHeader(string dayDate, CancellationToken cancellationToken)
        {
            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            // SingleOrDefault yields null when the user has no custom entry and throws if two
            // entries share the same owner id.
            var customWorkTimeSettings = settingsSnapshot.GetWorkTimeCustomWorkTime()
                .SingleOrDefault(a => a.OwnerId == _requestStore.User.UserId);
            var expectedWorkHoursSettings = settingsSnapshot.GetWorkTimeExpectedWorkHours();

            // Falls back to the global hours when the custom entry, its ExpectedWorkHours or its
            // Hours is null.
            var expectedUserWorkHours = customWorkTimeSettings?.ExpectedWorkHours?.Hours ?? expectedWorkHoursSettings.Hours;

            // Null or empty dayDate means today; otherwise the string is parsed through the ToDate
            // extension.
            var toDate = string.IsNullOrEmpty(dayDate) ? SharedDateTimeHelper.ToDate(DateTime.Today) : dayDate.ToDate();

            // Today is still in progress, so a request for today reports through yesterday
            // instead.
            if (toDate == Date.Today)
            {
                toDate = SharedDateTimeHelper.ToDate(toDate.StartDateTime().AddDays(-1));
            }

            // One query from the start of toDate's year covers the year, month and week slices,
            // which the view model cuts by lower bound. If today is January 1, toDate moves back
            // to December 31, so the range becomes the whole previous year.
            var fromDate = toDate.YearStartDate();

            var result = await _activeDaysReport.GetAsync(
                fromDate,
                toDate,
                null,
                new[] { _requestStore.User.UserId.ToString() },
                GroupByUnit.DaysInPeriod,
                null,
                null,
                cancellationToken);

            // GroupId is parsed as an int to match the user, so int.Parse throws on a non-numeric
            // id.
            var userActiveTimeGroup = result.Groups.SingleOrDefault(a => int.Parse(a.GroupId) == _requestStore.User.UserId);
            if (userActiveTimeGroup == null)
            {
                return null;
            }
            var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken);
            // Expected time is computed only from active days that the range service treats as
            // work days, while actual time uses every active day. Activity on a non-work day
            // therefore raises actual time but not expected time.
            var activeDayInWorkDay = userActiveTimeGroup.ActiveDays.Where(a => rangeService.IsWorkDay(a.Day)).ToArray();

            return PersonalDashboardHeaderViewModel.CreateFromResult(toDate,
                activeDayInWorkDay,
                userActiveTimeGroup.ActiveDays,
                expectedUserWorkHours.ExpectedWorkHoursToSeconds(),
                settingsSnapshot.GetGeneralFirstDayOfWeek(),
                settingsSnapshot.GetWorkTimeActiveTime().Source);
        }

        /// <summary>
        /// Has no Route of its own, so it answers at the controller's base route and returns daily
        /// progress for recent days.
        /// </summary>
        [HttpGet]
        [Authorize]
        public async Task<PersonalDashboardProgressViewModel> Get(string dayDate, CancellationToken cancellationToken)
        {
            var userId = _requestStore.User.UserId;
            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            var customWorkTimeSettings = settingsSnapshot.GetWorkTimeCustomWorkTime()
                .SingleOrDefault(a => a.OwnerId == userId);
            var requiredPresenceSettings = settingsSnapshot.GetWorkTimeRequiredPresence();
            var expectedWorkHoursSettings = settingsSnapshot.GetWorkTimeExpectedWorkHours();
            var dayStartShiftValue = settingsSnapshot.GetDayStartShift();
            // Each required-presence and expected-hours field falls back to its global value on
            // its own, so a custom entry may override only some of them.
            var requiredPresenceEnabled = customWorkTimeSettings?.RequiredPresence?.Enabled ?? requiredPresenceSettings.Enabled;
            var requiredStartTimeOfDay = customWorkTimeSettings?.RequiredPresence?.StartTimeOfDay ?? requiredPresenceSettings.StartTimeOfDay;
            var requiredEndTimeOfDay = customWorkTimeSettings?.RequiredPresence?.EndTimeOfDay ?? requiredPresenceSettings.EndTimeOfDay;
            var expectedWorkHourEnabled = customWorkTimeSettings?.ExpectedWorkHours?.Enabled ?? expectedWorkHoursSettings.Enabled;
            var expectedUserWorkHours = customWorkTimeSettings?.ExpectedWorkHours?.Hours ?? expectedWorkHoursSettings.Hours;
            // Unlike the header, today is not shifted back, so the current partial day can appear.
            var toDate = string.IsNullOrEmpty(dayDate) ? Date.Today : dayDate.ToDate();
            // Fetches 60 calendar days so that 30 active days are likely available after the trim
            // below.
            var fromDate = new Date(toDate.StartDateTime().AddDays(-60));

            var result = await _activeDaysReport.GetAsync(
                fromDate,
                toDate,
                null,
                new[] { userId.ToString() },
                GroupByUnit.DaysInPeriod,
                null,
                null,
                cancellationToken);

            var userActiveTimeGroup = result.Groups.SingleOrDefault(a => int.Parse(a.GroupId) == userId);
            if (userActiveTimeGroup == null)
            {
                return null;
            }
            // Sorts newest first and keeps at most 30 days; with 45 returned days, only the latest
            // 30 are passed on.
            var recentActiveDays = userActiveTimeGroup.ActiveDays.OrderByDescending(a => a.Day).Take(30).ToArray();
            // Returns null when the user has no active days in the window, so the view model never
            // receives an empty array.
            if (!recentActiveDays.Any())
            {
                return null;
            }
            // Disabled settings are passed as null; presence start and end times are converted to
            // seconds adjusted by the day start shift.
            return PersonalDashboardProgressViewModel.CreateFromResult(toDate,
                recentActiveDays,
                expectedWorkHourEnabled ? expectedUserWorkHours : null,
                requiredPresenceEnabled
                    ? requiredStartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShiftValue)
                    : null,
                requiredPresenceEnabled
                    ? requiredEndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShiftValue)
                    : null,
                settingsSnapshot.GetWorkTimeActiveTime().Source);
        }

        /// <summary>
        /// Reports untagged time from the first day of the month two months back through the
        /// resolved day.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("untagged")]
        public async Task<PersonalDashboardUntaggedTimeViewModel> GetUntagged(string dayDate, CancellationToken cancellationToken)
        {
            var settingsSnapshot = _globalAppSettings.GetSnapshot();

            var dayStartShift = settingsSnapshot.GetDayStartShift();

            var toDate = string.IsNullOrEmpty(dayDate) ? Date.Today : dayDate.ToDate();
            // endDate is the last day of toDate's month, and DaysInMonth handles leap years, so a
            // February in a leap year ends on the 29th.
            var endDate = new Date(toDate.StartDateTime().Year, toDate.StartDateTime().Month,
                DateTime.DaysInMonth(toDate.StartDateTime().Year, toDate.StartDateTime().Month));
            // A toDate in mid-May gives a fromDate of March 1.
            var fromDate = toDate.AddMonths(-2).MonthStartDate();
            var result = await _untaggedTimeReports
                .GetAsync(
                    new GetUntaggedTimeQuery(
                        fromDate,
                        toDate,
                        dayStartShift,
                        _requestStore.User.UserId),
                    cancellationToken)
                .ConfigureAwait(false);

            // The view model receives a range ending at the month's last day, while the query
            // stops at toDate, so days after toDate fall in the range with no data.
            return PersonalDashboardUntaggedTimeViewModel.CreateFromResult(
                result,
                fromDate.StartDateTime(),
                endDate.StartDateTime(),
                dayStartShift);
        }

        /// <summary>
        /// Returns a day-by-day work history over the same three-month window as GetUntagged,
        /// including leave.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("workHistory")]
        public async Task<PersonalDashboardWorkHistoryViewModel> GetWorkHistory(string dayDate, CancellationToken cancellationToken)
        {
            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            // Uses only the global expected hours here; per-user hours are passed separately
            // through GetExpectedWorkHoursByUser.
            var expectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();

            var toDate = string.IsNullOrEmpty(dayDate) ? Date.Today : dayDate.ToDate();
            var fromDate = toDate.AddMonths(-2).MonthStartDate();
            var endDate = new Date(toDate.StartDateTime().Year, toDate.StartDateTime().Month, DateTime.DaysInMonth(toDate.StartDateTime().Year,
                toDate.StartDateTime().Month));

            var result = await _activeDaysReport.GetAsync(
                fromDate,
                toDate,
                null,
                new[] { _requestStore.User.UserId.ToString() },
                GroupByUnit.DaysInPeriod,
                null,
                null,
                cancellationToken);

            var userActiveTimeGroup = result.Groups.SingleOrDefault(a => int.Parse(a.GroupId) == _requestStore.User.UserId);
            if (userActiveTimeGroup == null)
            {
                return null;
            }
            var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken);

            // Leaves are fetched for the same fromDate..toDate range as the active days, so both
            // line up in the view model.
            var leaves = await _leaveControllerService
                .GetLeavesForWorkTimeForCurrentUserAsync(fromDate, toDate, _requestStore.User.UserId, cancellationToken)
                .ConfigureAwait(false);

            return PersonalDashboardWorkHistoryViewModel.CreateFromResult(
                fromDate,
                toDate,
                endDate,
                userActiveTimeGroup.ActiveDays,
                rangeService,
                settingsSnapshot.GetGeneralFirstDayOfWeek(),
                expectedWorkHours.Enabled ? expectedWorkHours.Hours : null,
                settingsSnapshot.GetExpectedWorkHoursByUser(),
                settingsSnapshot.GetWorkTimeActiveTime().Source,
                leaves,
                userActiveTimeGroup.FirstActivityDate);
        }
    }
}
