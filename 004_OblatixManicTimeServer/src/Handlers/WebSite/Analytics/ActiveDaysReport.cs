/*
 * Builds the active-days report, which shows for each user, user and device, or team which days
 * had computer activity in a date range and how those days fall on work and work-free days. It
 * takes the visible computer-usage timelines from AnalyticsService and groups their reports. It
 * then runs the active time report over those groups with the day-start shift and sorts each
 * group's days with the range service. The string overload only parses query parameters for the
 * typed one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
	public class ActiveDaysReport
	{
		private readonly AnalyticsService _analyticsService;
		private readonly ActiveTimeReport _activeTimeReport;
		private readonly RangeServiceProvider _rangeServiceProvider;
		private readonly IUserDatabase _userDatabase;
		private readonly TeamDatabase _teamDatabase;
		private readonly GlobalAppSettings _globalAppSettings;

		public ActiveDaysReport(AnalyticsService analyticsService, ActiveTimeReport activeTimeReport, RangeServiceProvider rangeServiceProvider,
			IUserDatabase userDatabase, TeamDatabase teamDatabase, GlobalAppSettings globalAppSettings)
		{
			_analyticsService = analyticsService;
			_activeTimeReport = activeTimeReport;
			_rangeServiceProvider = rangeServiceProvider;
			_userDatabase = userDatabase;
			_teamDatabase = teamDatabase;
			_globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// Dates are parsed with ToDate and the group-by number is cast to GroupByUnit. The day and
		/// hour lists are comma-separated numbers, and blank lists become null.
		/// </summary>
		public Task<ActiveDaysResult> GetAsync(string from, string to, int? teamId, string[] userIds = null, int groupBy = (int)GroupByUnit.ShowAll,
			string daysOfWeek = null, string hoursOfDay = null, CancellationToken cancellationToken = default) =>
			GetAsync(from.ToDate(), to.ToDate(), teamId, userIds, (GroupByUnit)groupBy, AnalyticsService.ParseDaysOfWeek(daysOfWeek),
				AnalyticsService.ParseHoursOfDay(hoursOfDay), cancellationToken);

		public async Task<ActiveDaysResult> GetAsync(Date fromDate, Date toDate, int? teamId, string[] userIds, GroupByUnit groupBy, DayOfWeek[] daysOfWeek,
			int[] hoursOfDay, CancellationToken cancellationToken)
		{
			// The query already applies the team or user selection and limits timelines to those
			// visible to the viewer.
			var query = await _analyticsService.CreateReportQueryAsync(_analyticsService.GetActiveTimeReportGroupTypes(), teamId, userIds, cancellationToken).ConfigureAwait(false);
			// Only computer-usage timelines are kept, whatever else the query holds.
			var timelines = query.Timelines.Where(a => a.Timeline.Schema.Type.Name == ChangeLogSchemas.ComputerUsage.Type.Name).ToArray();
			var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.UserId);
			// Team grouping makes one group per team, or just the requested team when teamId is
			// set. A timeline can fall into several teams, and this branch does not check owners
			// against the user list.
			IEnumerable<GetActiveTimeQueryGroup> groups = groupBy == GroupByUnit.Team
				? (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(team => teamId == null || team.TeamId == teamId).Select(team => new GetActiveTimeQueryGroup(team.TeamId.ToString(), team.Name,
					timelines.Where(a => team.Members.Any(m => m.Includes(a.Timeline.OwnerId, a.DeviceName))).Select(ToReport).ToArray()))
				: timelines.Where(a => users.ContainsKey(a.Timeline.OwnerId))
					.GroupBy(a => groupBy == GroupByUnit.Category ? (a.Timeline.OwnerId, a.DeviceName) : (a.Timeline.OwnerId, null))
					.Select(a => new GetActiveTimeQueryGroup(a.Key.DeviceName == null ? a.Key.OwnerId.ToString() : a.Key.OwnerId + ";" + a.Key.DeviceName,
						users[a.Key.OwnerId].DisplayName + (a.Key.DeviceName == null ? "" : " (" + a.Key.DeviceName + ")"), a.Select(ToReport).ToArray()));

			var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
			// Groups with no reports are dropped before the active time query runs.
			var activeTimeGroups = await _activeTimeReport.GetAsync(new GetActiveTimeQuery(fromDate, toDate, dayStartShift, daysOfWeek, hoursOfDay,
				groups.Where(a => a.Reports.Length > 0).ToArray()), cancellationToken).ConfigureAwait(false);
			var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);

			return new ActiveDaysResult
			{
				FromDate = fromDate,
				ToDate = toDate,
				Groups = activeTimeGroups.Select(a =>
				{
					// The first activity time is moved back by the day-start shift, in hours,
					// before its date is taken. With a 4-hour shift, an activity at 02:00 on
					// Tuesday counts as Monday.
					var firstDate = a.FirstActivityTime?.AddHours(-dayStartShift).ToDate();
					return new ActiveDaysGroupViewModel(a)
					{
						FirstActivityDate = firstDate?.StartDateTime(),
						WorkedWorkDays = a.ActiveDays.Where(d => rangeService.IsWorkDay(d.Day.StartDateTime())).ToArray(),
						WorkedWorkFreeDays = a.ActiveDays.Where(d => !rangeService.IsWorkDay(d.Day.StartDateTime())).ToArray(),
						AllWorkDays = firstDate == null
							? Array.Empty<DateTime>()
							: rangeService.GetWorkDays(Date.Max(fromDate, firstDate.Value), toDate, true).Where(d => daysOfWeek == null || daysOfWeek.Contains(d.DayOfWeek)).ToArray(),
						WasEverActiveBeforeRange = firstDate <= toDate,
					};
				}).ToArray(),
			};
		}

		/// <summary>
		/// Each report is paired with its owner's user id for the active time query.
		/// </summary>
		private static (int ReportId, int UserId) ToReport(CommonReportQueryTimeline timeline) => (timeline.ReportId, timeline.Timeline.OwnerId);
	}
}
