/*
 * Finds which users and devices own timelines whose publish key matches a report with a
 * subscription position. GetReportedTimelinesAsync selects those timelines, and GetUsersAsync
 * loads their owners minus deleted users; both public methods build on these two steps. Devices
 * come from grouping timelines by device display name, which is looked up with the timeline's
 * environment record when one exists.
 */
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

public sealed record CommonReportUser(int UserId, string DisplayName);

public sealed record CommonReportTimeline(string TimelineKey, CommonReportUser Owner, string EnvironmentId, string SchemaName, bool IsPrivate = false);

public sealed record CommonReportDevice(string DeviceName, CommonReportTimeline[] Timelines);

public class CommonReportingQueries
{
	private readonly SqlActivityReportDatabase _activityReportDatabase;
	private readonly ITimelineService _timelineService;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly IUserDatabase _userDatabase;

	public CommonReportingQueries(SqlActivityReportDatabase activityReportDatabase, ITimelineService timelineService,
		TimelineEnvironmentDatabase timelineEnvironmentDatabase, IUserDatabase userDatabase)
	{
		_activityReportDatabase = activityReportDatabase;
		_timelineService = timelineService;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_userDatabase = userDatabase;
	}

	public async Task<CommonReportUser[]> GetAllUsersWithActiveTimelinesAsync(CancellationToken cancellationToken)
	{
		var timelines = await GetReportedTimelinesAsync(cancellationToken).ConfigureAwait(false);
		return (await GetUsersAsync(timelines, cancellationToken).ConfigureAwait(false)).Values.ToArray();
	}

	public async Task<CommonReportDevice[]> GetDevicesAsync(int[] ownerIds, CancellationToken cancellationToken)
	{
		// A null ownerIds keeps every owner; an empty array keeps none.
		var timelines = (await GetReportedTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(a => ownerIds == null || ownerIds.Contains(a.OwnerId)).ToArray();
		var users = await GetUsersAsync(timelines, cancellationToken).ConfigureAwait(false);
		// ToDictionary throws if two environments share an id.
		var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Environment.EnvironmentId);
		// Timelines whose owner is deleted or unknown are dropped here. Grouping ignores case, so
		// "Laptop" and "laptop" form one device keyed by the first name seen, and a null display
		// name groups under an empty name.
		return timelines.Where(a => users.ContainsKey(a.OwnerId))
			.GroupBy(a => a.GetDeviceDisplayName(a.EnvironmentId == null ? null : environments.GetValueOrDefault(a.EnvironmentId)) ?? "", StringComparer.OrdinalIgnoreCase)
			.Select(g => new CommonReportDevice(g.Key, g.Select(a => new CommonReportTimeline(a.TimelineKey, users[a.OwnerId], a.EnvironmentId, a.Schema.Type.Name)).ToArray()))
			.ToArray();
	}

	private async Task<Timeline[]> GetReportedTimelinesAsync(CancellationToken cancellationToken)
	{
		var reported = (await _activityReportDatabase.GetReportsAsync(null, cancellationToken).ConfigureAwait(false))
			.Where(a => a.SubscriptionPosition != null).Select(a => a.PublishKey).ToHashSet();
		return (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(a => reported.Contains(a.PublishKey)).ToArray();
	}

	/// <summary>
	/// Each distinct owner is requested once and deleted users are left out, so callers check
	/// membership before indexing the result.
	/// </summary>
	private async Task<Dictionary<int, CommonReportUser>> GetUsersAsync(Timeline[] timelines, CancellationToken cancellationToken) =>
		(await _userDatabase.GetUsersAsync(cancellationToken, timelines.Select(a => a.OwnerId).Distinct().ToArray()).ConfigureAwait(false))
		.Where(a => !a.IsDeleted).ToDictionary(a => a.UserId, a => new CommonReportUser(a.UserId, a.DisplayName));
}
