/*
 * Builds read-only view models for a personal dashboard from report results. They cover the
 * selected day's active-time progress with averages over the other days, per-day untagged versus
 * tagged time, and per-day and grouped work history. The two static CreateFromResult factories do
 * the aggregation. The day and group classes mostly hold values passed to their constructors,
 * except the work-history day, which works out its classification from its own fields each time it
 * is read. Durations and times of day are whole seconds, and dates come from each record's Day
 * through StartDateTime.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard
{
	public class PersonalDashboardProgressViewModel
	{
		public int? StartTime { get; private set; }
		public int? EndTime { get; private set; }
		public int? ExpectedUserWorkHoursInSeconds { get; private set; }
		public int? ActiveTimeInSeconds { get; private set; }
		public int? RequiredPresenceFromInSeconds { get; private set; }
		public int? RequiredPresenceToInSeconds { get; private set; }
		public int? AvgWorktime { get; private set; }
		public int? LongestAtWork { get; private set; }
		public DateTime? AvgFromDate { get; private set; }
		public DateTime? AvgToDate { get; private set; }
		public PersonalDashboardStartTime[] StartTimes { get; private set; }


		/// <summary>
		/// Splits activeDays into the selected day and the history days. For example, with Mon, Tue
		/// and Wed and dayDate Wed, StartTime, EndTime and ActiveTimeInSeconds come from Wed, while
		/// the averages and the maximum use Mon and Tue. If dayDate is not in the array, the three
		/// day fields stay null and every day counts as history.
		/// </summary>
		public static PersonalDashboardProgressViewModel CreateFromResult(Date dayDate, GetActiveTimeDay[] activeDays, double? expectedUserWorkHours, int? requiredPresenceFromInSeconds, int? requiredPresenceToInSeconds, ActiveTimeSource activeTimeSource)
		{
			var result = new PersonalDashboardProgressViewModel();
			var day = activeDays.FirstOrDefault(a => a.Day == dayDate);
			result.StartTime = day == null ? (int?)null : Convert.ToInt32(day.ActiveAverageStartTime.TotalSeconds);
			result.EndTime = day == null ? (int?)null : Convert.ToInt32(day.ActiveAverageEndTime.TotalSeconds);
			result.ActiveTimeInSeconds = day == null ? (int?)null : RangeService.GetTotalWorkTime(day, activeTimeSource);
			// Removing the selected day keeps its figures out of AvgWorktime and LongestAtWork.
			var historyDays = day == null ? activeDays : activeDays.Except(new[] { day }).ToArray();
			// With no history days, AvgWorktime, AvgFromDate, AvgToDate and LongestAtWork stay
			// null.
			if (historyDays.Any())
			{
				// The cast truncates the mean, so totals of 3600 and 3601 seconds give 3600.
				result.AvgWorktime = (int)historyDays.Select(a => RangeService.GetTotalWorkTime(a, activeTimeSource)).Average();
				result.AvgFromDate = historyDays.Min(a => a.Day.StartDateTime());
				result.AvgToDate = historyDays.Max(a => a.Day.StartDateTime());
				result.LongestAtWork = historyDays.Max(a => RangeService.GetTotalWorkTime(a, activeTimeSource));
			}

			// Hours become whole seconds, so 7.5 hours gives 27000.
			result.ExpectedUserWorkHoursInSeconds = expectedUserWorkHours == null ? (int?)null : Convert.ToInt32(TimeSpan.FromHours(expectedUserWorkHours.Value).TotalSeconds);
			result.RequiredPresenceFromInSeconds = requiredPresenceFromInSeconds;
			result.RequiredPresenceToInSeconds = requiredPresenceToInSeconds;
			// Unlike the averages, StartTimes includes the selected day, ordered by ascending
			// date.
			result.StartTimes = activeDays
				.Select(a => new PersonalDashboardStartTime(a.Day.StartDateTime(), Convert.ToInt32(a.ActiveAverageStartTime.TotalSeconds)))
				.OrderBy(a => a.Date)
				.ToArray();
			return result;
		}
	}

	public class PersonalDashboardUntaggedTimeDayViewModel
	{
		public DateTime Date { get; private set; }
		public int ActiveTime { get; private set; }
		public int UntaggedActiveTime { get; private set; }
		public int TaggedActiveTime { get; private set; }
		public int TaggedTime { get; private set; }

		public PersonalDashboardUntaggedTimeDayViewModel(DateTime date, int activeTime, int untaggedActiveTime, int taggedActiveTime, int taggedTime)
		{
			Date = date;
			ActiveTime = activeTime;
			UntaggedActiveTime = untaggedActiveTime;
			TaggedActiveTime = taggedActiveTime;
			TaggedTime = taggedTime;
		}
	}

	public class PersonalDashboardUntaggedTimeViewModel
	{
		public PersonalDashboardUntaggedTimeDayViewModel[] Days { get; private set; }
		public DateTime From { get; private set; }
		public DateTime To { get; private set; }

		/// <summary>
		/// Produces one entry per date that has computer-usage intervals, and each grouping uses
		/// the same shiftDayStart so the date keys line up. Dates missing from the untagged,
		/// tagged-active or tag dictionaries fall back to 0 through TryGetValue. A date absent from
		/// computer usage gets no entry, even if it has tag intervals. ToDictionary throws if a
		/// grouping yields the same date twice.
		/// </summary>
		public static PersonalDashboardUntaggedTimeViewModel CreateFromResult(UntaggedTimeReportResult result, DateTime from, DateTime to, int shiftDayStart)
		{
			var computerUsageIntervals = result.GetComputerUsageIntervalsByDate(shiftDayStart);
			var totalUntaggedActiveTimeByDay = result
				.GetUntaggedActiveIntervalsByDate(shiftDayStart)
				.ToDictionary(a => a.Date, a => a.Intervals.Sum(c => c.End - c.Start));
			var totalTaggedActiveTimeByDay = result
				.GetTaggedActiveIntervalsByDate(shiftDayStart)
				.ToDictionary(a => a.Date, a => a.Intervals.Sum(c => c.End - c.Start));
			var totalTaggedTimeByDay = result
				.GetTagIntervalsByDate(shiftDayStart)
				.ToDictionary(a => a.Date, a => a.Intervals.Sum(c => c.End - c.Start));
			var dayResults = computerUsageIntervals
				.Select(a =>
				{
					// Adds up the interval lengths, End minus Start, to get the day's active time.
					var computerTime = a.Intervals.Sum(r => r.End - r.Start);
					totalUntaggedActiveTimeByDay.TryGetValue(a.Date, out var untaggedTime);
					totalTaggedActiveTimeByDay.TryGetValue(a.Date, out var taggedActiveTime);
					totalTaggedTimeByDay.TryGetValue(a.Date, out var taggedTime);
					return new PersonalDashboardUntaggedTimeDayViewModel(a.Date.StartDateTime(), computerTime, untaggedTime, taggedActiveTime, taggedTime);
				})
				.ToArray();
			return new PersonalDashboardUntaggedTimeViewModel { Days = dayResults, From = from, To = to };
		}
	}

	public class PersonalDashboardWorkHistoryDayViewModel
	{
		readonly bool _expectedUserWorkHoursEnabled;

		public DateTime Date { get; private set; }
		public bool IsWorkFreeDay { get; private set; }
		public bool IsWeekend { get; private set; }
		public int WorkTime { get; set; }
		public int ExpectedWorkTime { get; set; }
		public int Overtime { get; set; }
		public bool IsBeforeFirstActivityDate { get; set; }
		public LeaveType LeaveType { get; set; }
		/// <summary>
		/// Evaluated on every read, so later changes to the settable WorkTime or Overtime change
		/// the result.
		/// </summary>
		public PersonalDashboardWorkHistoryType? WorkHistoryType => GetWorkHistoryType();

		public PersonalDashboardWorkHistoryDayViewModel(DateTime date, bool isWorkFreeDay, bool isWeekend, int workTime, int expectedWorkTime, int overtime, bool expectedUserWorkHoursEnabled, LeaveType leaveType, bool isBeforeFirstActivityDate)
		{
			_expectedUserWorkHoursEnabled = expectedUserWorkHoursEnabled;
			Date = date;
			IsWorkFreeDay = isWorkFreeDay;
			IsWeekend = isWeekend;
			WorkTime = workTime;
			ExpectedWorkTime = expectedWorkTime;
			Overtime = overtime;
			LeaveType = leaveType;
			IsBeforeFirstActivityDate = isBeforeFirstActivityDate;
		}

		/// <summary>
		/// On a weekend or work-free day, no work time gives null and any work time gives Ok. On a
		/// working day, zero or negative work time gives Vaccation. With expected hours enabled,
		/// negative Overtime gives Overtime and anything else gives Ok. Without expected hours, a
		/// positive WorkTime gives Ok.
		/// </summary>
		PersonalDashboardWorkHistoryType? GetWorkHistoryType()
		{
			if (IsWeekend || IsWorkFreeDay)
			{
				if (WorkTime <= 0)
					return null;
				return PersonalDashboardWorkHistoryType.Ok;
			}
			if (WorkTime <= 0)
				return PersonalDashboardWorkHistoryType.Vaccation;
			if (_expectedUserWorkHoursEnabled)
				return Overtime >= 0 ? PersonalDashboardWorkHistoryType.Ok : PersonalDashboardWorkHistoryType.Overtime;
			return WorkTime >= 0 ? PersonalDashboardWorkHistoryType.Ok : PersonalDashboardWorkHistoryType.Overtime;
		}
	}

	/// <summary>
	/// Holds totals for a From–To range. IsOk is supplied by the caller rather than worked out from
	/// the totals here.
	/// </summary>
	public class PersonalDashboardWorkHistoryGroupViewModel
	{
		public DateTime From { get; private set; }
		public DateTime To { get; private set; }
		public int WorkTime { get; private set; }
		public int ExpectedWorkTime { get; private set; }
		public int Overtime { get; private set; }
		public bool IsOk { get; private set; }

		public PersonalDashboardWorkHistoryGroupViewModel(DateTime from, DateTime to, int workTime, int expectedWorkTime, int overtime, bool isOk)
		{
			From = from;
			To = to;
			WorkTime = workTime;
			ExpectedWorkTime = expectedWorkTime;
			Overtime = overtime;
			IsOk = isOk;
		}
	}
}
