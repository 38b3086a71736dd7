/*
 * Reads a timeline's activities for a date range and hands each one, in start-time order, to a
 * callback as a timesheet row with tags, notes, user and device. Tags come from the activity's
 * group list when every group in it resolves to a name. Otherwise they are split from the group
 * list's name or the activity's name. The billable filter uses those tags as its last fallback.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.TimeSheet;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet
{
	public class TimeSheetActivityReader
	{
		private readonly IActivityReader _activityReader;

		public TimeSheetActivityReader(IActivityReader activityReader)
		{
			_activityReader = activityReader;
		}

		public async Task EnumerateActivitiesAsync(ServerUser user, Timeline timeline, TimelineEnvironment environment, DateTime from, DateTime to, bool onlyBillable,
			int dayStartShift, Action<TimeSheetActivity> onActivity, CancellationToken cancellationToken)
		{
			// Both ends move by dayStartShift hours, so a shift of 4 reads from 04:00 on from to
			// 04:00 on to.
			var result = await _activityReader.GetActivitiesAsync(timeline, from.AddHours(dayStartShift), to.AddHours(dayStartShift), false, cancellationToken).ConfigureAwait(false);
			foreach (var activity in result.Activities.Values.OrderBy(a => a.StartTime.DateTime))
			{
				var groupList = activity.GroupListId == null ? null : result.GroupLists.GetValueOrDefault(activity.GroupListId.Value);
				var groups = groupList?.GroupIds.Select(a => result.Groups.GetValueOrDefault(a)?.Name).ToArray();
				var tags = groups is { Length: > 0 } && groups.All(a => a != null)
					? groups
					: TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(groupList?.Name ?? activity.Name);
				// Billable is decided by the activity's own flag first, then its group list's
				// flag, and only then by the labels in the tags.
				if (onlyBillable && !(activity.IsBillable ?? groupList?.IsBillable ?? TagLabels.IsBillable(TagUtil.GetDisplayKey(tags))))
				{
					continue;
				}

				onActivity(new TimeSheetActivity
				{
					StartTime = activity.StartTime,
					EndTime = activity.EndTime,
					Tags = TagUtil.GetDisplayNameWithoutLabels(tags),
					Notes = activity.Notes,
					User = user.DisplayName,
					Device = timeline.GetDeviceDisplayName(environment),
				});
			}
		}
	}
}
