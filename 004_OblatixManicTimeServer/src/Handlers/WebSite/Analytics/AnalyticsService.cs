/*
 * Turns a report request into the set of timelines it covers, and parses the comma-separated
 * filters used by the analytics endpoints. CreateReportQueryAsync starts from the timelines the
 * current user can see. It keeps those with a published report and a schema of a requested type,
 * attaches each one's report id and device name, and then applies either the team filter or the
 * user filter.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
	public class AnalyticsService
	{
		private readonly TimelineServiceHelper _timelineServiceHelper;
		private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
		private readonly SqlActivityReportDatabase _activityReportDatabase;
		private readonly TeamDatabase _teamDatabase;
		private readonly RequestStore _requestStore;

		public AnalyticsService(TimelineServiceHelper timelineServiceHelper, TimelineEnvironmentDatabase timelineEnvironmentDatabase,
			SqlActivityReportDatabase activityReportDatabase, TeamDatabase teamDatabase, RequestStore requestStore)
		{
			_timelineServiceHelper = timelineServiceHelper;
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
			_activityReportDatabase = activityReportDatabase;
			_teamDatabase = teamDatabase;
			_requestStore = requestStore;
		}

		/// <summary>
		/// Active time reports use the single group type that maps from the computer-usage schema.
		/// </summary>
		public ReportGroupType[] GetActiveTimeReportGroupTypes() => new[] { ReportGroupTypeMap.GetReportGroupType(ChangeLogSchemas.ComputerUsage, null) };

		public async Task<CommonReportQuery> CreateReportQueryAsync(ReportGroupType[] types, int? teamId, string[] userIds, CancellationToken cancellationToken)
		{
			var timelines = await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(cancellationToken).ConfigureAwait(false);
			var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Environment.EnvironmentId);
			// Reports are indexed by publish key, and timelines without a matching report are
			// dropped below; ToDictionary throws if two reports share a key.
			var reportIds = (await _activityReportDatabase.GetReportsAsync(null, cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.PublishKey, a => a.ReportId);
			var team = teamId == null ? null : await _teamDatabase.GetAsync(teamId.Value, cancellationToken).ConfigureAwait(false);
			// Blank entries are removed and "0" is replaced by the current user's id. With the
			// entries "0" and "7;PC" and current user 3, the list becomes "3" and "7;PC".
			var users = userIds?.Where(a => !string.IsNullOrEmpty(a)).Select(a => a == "0" ? _requestStore.User?.UserId.ToString() : a).ToArray();

			var result = timelines
				.Where(a => reportIds.ContainsKey(a.PublishKey) && types.Any(t => ReportGroupTypeMap.GetReportGroupType(a.Schema, t == ReportGroupType.Website ? "web" : null) == ToGroupType(t)))
				.Select(a => new CommonReportQueryTimeline(reportIds[a.PublishKey], a,
					a.GetDeviceDisplayName(a.EnvironmentId == null ? null : environments.GetValueOrDefault(a.EnvironmentId))))
				.Where(a => teamId == null || team?.Members.Any(m => m.Includes(a.Timeline.OwnerId, a.DeviceName)) == true)
				.Where(a => teamId != null || users == null || users.Length == 0
					|| users.Contains(a.Timeline.OwnerId.ToString()) || users.Contains(a.Timeline.OwnerId + ";" + a.DeviceName))
				.ToArray();
			// A single requested type is carried over; with several types the query's type is
			// null.
			return new CommonReportQuery(types.Length == 1 ? types[0] : null, result);
		}

		private static ReportGroupType ToGroupType(ReportGroupType type) => type == ReportGroupType.TimesheetExport ? ReportGroupType.Tag : type;

		// The last parameter, which callers pass as false, changes nothing.
		public Task<CommonReportQuery> CreateReportQueryAsync(ReportGroupType type, int? teamId, string[] userIds, CancellationToken cancellationToken, bool reserved = false) =>
			CreateReportQueryAsync(new[] { type }, teamId, userIds, cancellationToken);

		/// <summary>
		/// Groups the query's report ids by owner, one group per user keyed by the owner id.
		/// </summary>
		public GetLastActiveTimeQuery CreateGetLastActiveTimeQuery(GroupByUnit groupBy, CommonReportQuery query) => new(query.Timelines
			.GroupBy(a => a.Timeline.OwnerId)
			.Select(a => new GetLastActiveTimeQueryGroup(a.Key.ToString(), a.Select(t => t.ReportId).ToArray()))
			.ToArray());

		/// <summary>
		/// Numbers map to DayOfWeek with Sunday as 0, so "1,3" gives Monday and Wednesday.
		/// </summary>
		public static DayOfWeek[] ParseDaysOfWeek(string daysOfWeek) => ParseNumbers(daysOfWeek)?.Select(a => (DayOfWeek)a).ToArray();

		public static int[] ParseHoursOfDay(string hoursOfDay) => ParseNumbers(hoursOfDay);

		/// <summary>
		/// Keeps only the first and last numbers: "8, 9, 17" becomes 8 and 17, and blank input or
		/// input of only commas gives null.
		/// </summary>
		public static int[] ParseHoursOfDayRange(string hoursOfDay) => ParseNumbers(hoursOfDay) is { Length: > 0 } hours ? new[] { hours[0], hours[^1] } : null;

		/// <summary>
		/// Empty entries are skipped and each entry is trimmed; a non-numeric entry makes int.Parse
		/// throw a FormatException.
		/// </summary>
		private static int[] ParseNumbers(string value) => string.IsNullOrWhiteSpace(value)
			? null
			: value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToArray();
	}
}
