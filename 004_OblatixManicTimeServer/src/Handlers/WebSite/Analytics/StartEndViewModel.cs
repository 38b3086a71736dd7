/*
 * Builds the start-and-end-of-day analytics view model from an ActiveDaysResult. It makes one item
 * per result group, with averages in seconds, and then a header summarizing those items.
 * CreateFromResult runs GetItems and materializes it into an array before CreateHeader reads it.
 * When the grouping code makes the group id carry a user id, that user's expected duration and
 * required presence are looked up. Days on which the user started late or left early are then
 * counted against those presence bounds.
 */
using JetBrains.Annotations;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using System.Linq;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
	public class StartEndViewModel
	{
		/// <summary>
		/// Grouping codes passed as groupBy. Only 2 and 3 yield a user id from the group key. Code
		/// 1 also turns off the presence totals in the header.
		/// </summary>
		private const int GroupByGroup = 1;
		private const int GroupByUserAndShift = 2;
		private const int GroupByGroupingUserAndShift = 3;

		public StartEndHeaderViewModel Header { get; set; }
		public StartEndItemViewModel[] Items { get; set; }

		private static IEnumerable<StartEndItemViewModel> GetItems(
			ActiveDaysResult result,
			int? requiredPresenceFrom,
			int? requiredPresenceTo,
			int? expectedUserWorkHours,
			Date[] workFreeDays,
			int groupBy, 
			Dictionary<int, Tuple<int, int>> expectedPresenceByUser, 
			Dictionary<int, int> expectedUserWorkHoursByUser)
		{
			// The query is deferred and maps each group to one item. Groups with no active days
			// get DataExists false and null averages.
			return result.Groups.Select(x =>
			{
				var item = new StartEndItemViewModel
				{
					GroupId = x.GroupId,
					GroupName = x.GroupName,
					DataExists = x.ActiveDays.Any(),
					AverageStartTime = !x.ActiveDays.Any() ? (int?) null : (int) x.ActiveDays.Average(u => u.ActiveAverageStartTime.TotalSeconds),
					AverageEndTime = !x.ActiveDays.Any() ? (int?) null : (int) x.ActiveDays.Average(u => u.ActiveAverageEndTime.TotalSeconds),
					AverageActiveTime = !x.ActiveDays.Any() ? null : (int?) (x.ActiveDays.Sum(day => day.ActiveTotalTime.TotalSeconds) / x.ActiveDays.Length),
					AverageAwayTime = !x.ActiveDays.Any() ? null : (int?) (x.ActiveDays.Sum(day => day.AwayTotalTime.TotalSeconds) / x.ActiveDays.Length),
					Duration = !x.ActiveDays.Any() ? (int?) null : (int?) x.ActiveDays.Average(day => RangeService.GetDuration(day.ActiveAverageStartTime, day.ActiveAverageEndTime))
				};

				var userId = GetUserIdFromGroupId(item.GroupId, groupBy);

				// Uses the per-user value from the dictionary and falls back to
				// expectedUserWorkHours. For groupings without a user id the result is null.
				item.ExpectedDuration = userId == null ? (int?) null : (CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userId.Value, expectedUserWorkHoursByUser) ?? expectedUserWorkHours);

				var expectedPresence = userId == null ? new Tuple<int?, int?>(null, null) :CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(
					userId.Value,
					requiredPresenceFrom,
					requiredPresenceTo,
					expectedPresenceByUser);

				// If either presence bound is missing, the item is returned without expected
				// times, and its late and early counts stay unset.
				if (expectedPresence.Item1 == null || expectedPresence.Item2 == null)
				{
					return item;
				}

				item.ExpectedStartTime = expectedPresence.Item1;
				item.ExpectedEndTime = expectedPresence.Item2;

				// Counts over WorkedWorkDays rather than ActiveDays. The count is null when there
				// are no worked days.
				item.DaysEarlyLeave = !x.WorkedWorkDays.Any() ? (int?) null : StartEndViewModelHelper.GetTotalEarlyLeave(x.WorkedWorkDays, expectedPresence.Item2.Value);
				item.DaysLateForWork = !x.WorkedWorkDays.Any() ? (int?) null : StartEndViewModelHelper.GetTotalLateForWork(x.WorkedWorkDays, expectedPresence.Item1.Value);
				return item;
			});
		}

		/// <summary>
		/// For code 2 the whole group id is the user id. For code 3 the user id is the first
		/// ';'-separated segment. int.Parse throws if that text is not an integer.
		/// </summary>
		private static int? GetUserIdFromGroupId(string groupId, int groupBy)
		{
			switch (groupBy)
			{
				case GroupByUserAndShift:
					return int.Parse(groupId);
				case GroupByGroupingUserAndShift:
					return int.Parse(groupId.Split(';')[0]);
				default:
					return null;
			}
		}

		[NotNull]
		public static StartEndViewModel CreateFromResult(
			ActiveDaysResult result,
			[NotNull] IDayOfWeekQuery dayOfWeekQuery,
			[NotNull] Date[] workFreeDays,
			DayOfWeek[] daysOfWeek,
			int? requiredPresenceFrom,
			int? requiredPresenceTo,
			int? expectedUserWorkHours,
			int groupBy,
			Dictionary<int, Tuple<int,int>> expectedPresenceByUser,
			Dictionary<int, int> expectedDurationByUser)
		{
			var groups = GetItems(result, requiredPresenceFrom, requiredPresenceTo, expectedUserWorkHours, workFreeDays, groupBy, expectedPresenceByUser, expectedDurationByUser).ToArray();

			// Presence totals need both global bounds and a user-level grouping. Per-user presence
			// overrides alone do not enable them.
			var presenceEnabled = requiredPresenceFrom != null && requiredPresenceTo != null && groupBy != GroupByGroup;
			var header = CreateHeader(groups, presenceEnabled);

			return new StartEndViewModel
			{
				Items = groups,
				Header = header
			};
		}

		[NotNull]
		private static StartEndHeaderViewModel CreateHeader(StartEndItemViewModel[] list, bool presenceEnabled)
		{
			if (list == null || list.Length == 0)
			{
				return new StartEndHeaderViewModel();
			}

			// Only items with data are averaged. DataExists and the averages come from the same
			// ActiveDays.Any() check, so every item kept here has non-null averages for the .Value
			// calls.
			var users = list.Where(r => r.DataExists).ToArray();
			if (users.Length == 0)
			{
				return new StartEndHeaderViewModel();
			}

			// The Ok flags are set to true unconditionally here.
			var header = new StartEndHeaderViewModel
			{
				AverageStartTime = (int?) users.Average(t => t.AverageStartTime.Value),
				AverageEndTime = (int?) users.Average(x => x.AverageEndTime.Value),
				AverageStartTimeOk = true,
				AverageEndTimeOk = true,
				AverageDuration = (int?)users.Average(item => item.Duration.Value),
				AverageDurationOk = true
			};

			if (!presenceEnabled)
			{
				return header;
			}

			header.RequiredPresenceEnabled = true;
			// Sum over int? skips nulls and returns 0 when every value is null. It runs over the
			// whole list, so items without worked days or bounds add nothing.
			header.TotalEarlyLeave = list.Sum(item => item.DaysEarlyLeave);
			header.TotalLateForWork = list.Sum(item => item.DaysLateForWork);
			header.TotalEarlyLeaveOk = header.TotalEarlyLeave == 0;
			header.TotalLateForWorkOk = header.TotalLateForWork == 0;

			return header;
		}
	}

	public static class StartEndViewModelHelper
	{
		public static int GetTotalEarlyLeave(IEnumerable<GetActiveTimeDay> activeDays, int requiredPresenceTo)
		{
			// The comparison is strict. With a bound of 61200, an end of 61199 counts as an early
			// leave, but an end of 61200 does not.
			return activeDays.Count(a => a.ActiveAverageEndTime.TotalSeconds < requiredPresenceTo);
		}

		public static int GetTotalLateForWork(IEnumerable<GetActiveTimeDay> activeDays, int requiredPresenceFrom)
		{
			// The comparison is strict, so a start exactly at requiredPresenceFrom is not counted
			// as late.
			return activeDays.Count(a => a.ActiveAverageStartTime.TotalSeconds > requiredPresenceFrom);
		}
	}
}
