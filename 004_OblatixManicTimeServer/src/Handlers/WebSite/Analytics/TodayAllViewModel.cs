/*
 * Builds the all-users view of one day. For each last-active entry it finds that user's activity
 * on the day, their required presence, expected work time, leave and stopwatches, then sorts the
 * users by name. RangeService decides whether the day is a work day, which controls both lateness
 * and expected time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.ClientStates;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
	public class TodayAllViewModel
	{
		public DateTime Date { get; private set; }

		public TodayAllUserViewModel[] Users { get; private set; }

		public static TodayAllViewModel CreateFromResult(Date day, ActiveDaysResult activeDays, GetLastActiveTimeGroup[] lastActiveTimes, DayOfWeek firstDayOfWeek,
			bool requiredPresenceEnabled, int requiredPresenceFromInSeconds, double expectedWorkHours, ClientState[] stopwatchStates, RangeService rangeService,
			Dictionary<int, Tuple<int, int>> expectedPresenceByUser, Dictionary<int, int> expectedWorkHoursByUser, ActiveTimeSource activeTimeSource, Leave[] leaves,
			LeaveType[] leaveTypes)
		{
			var isWorkDay = rangeService.IsWorkDay(day);
			var users = lastActiveTimes.Select(last =>
			{
				// Group ids are read as user ids, so a non-numeric id throws FormatException.
				var userId = int.Parse(last.GroupId);
				var group = activeDays.Groups.FirstOrDefault(a => a.GroupId == last.GroupId);
				// Null when the user has no activity that day, which makes the first and last
				// activity times null and the active time 0.
				var today = group?.ActiveDays.FirstOrDefault(a => a.Day == day);
				var requiredFrom = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userId, requiredPresenceFromInSeconds, null, expectedPresenceByUser).Item1;
				// A leave covers the day when the day falls between From and To, inclusive. The
				// first matching leave wins.
				var leave = leaves.FirstOrDefault(a => a.UserId == userId && a.From <= day.ToDateOnly() && a.To >= day.ToDateOnly());
				// Lateness needs presence checks enabled, a work day and some activity. A start at
				// 33300 s against a required 32400 s counts as late. Expected time is the user's
				// own value, else the global hours in seconds, and 0 on days off.
				return new TodayAllUserViewModel
				{
					UserId = userId,
					Name = group?.GroupName,
					FirstActivityTime = today == null ? null : day.StartDateTime() + today.ActiveAverageStartTime,
					LastActivityTime = today == null ? null : day.StartDateTime() + today.ActiveAverageEndTime,
					LastActiveTime = last.LastActiveTime,
					ActiveTime = today == null ? 0 : RangeService.GetTotalWorkTime(today, activeTimeSource),
					IsLate = requiredPresenceEnabled && isWorkDay && today != null && today.ActiveAverageStartTime.TotalSeconds > requiredFrom,
					RequiredPresenceFromInSeconds = requiredPresenceEnabled ? requiredFrom : null,
					ExpectedWorkTime = isWorkDay
						? CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userId, expectedWorkHoursByUser) ?? expectedWorkHours.ExpectedWorkHoursToSeconds()
						: 0,
					LeaveType = leave == null ? null : leaveTypes.FirstOrDefault(a => a.Id == leave.LeaveTypeId),
					Stopwatches = stopwatchStates.Where(a => a.UserId == userId).Select(a => new StopwatchViewModel(a.StopwatchState)).ToArray(),
				};
			}).OrderBy(a => a.Name).ToArray();
			return new TodayAllViewModel { Date = day.StartDateTime(), Users = users };
		}
	}

	public class TodayAllUserViewModel
	{
		public int UserId { get; init; }

		public string Name { get; init; }

		public DateTime? FirstActivityTime { get; init; }

		public DateTime? LastActivityTime { get; init; }

		public DateTime? LastActiveTime { get; init; }

		public int ActiveTime { get; init; }

		public bool IsLate { get; init; }

		public int? RequiredPresenceFromInSeconds { get; init; }

		public int ExpectedWorkTime { get; init; }

		public LeaveType LeaveType { get; init; }

		public StopwatchViewModel[] Stopwatches { get; init; }
	}
}
