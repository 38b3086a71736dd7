/*
 * Classifies calendar days as weekends, work-free days or work days, and lists the days of a range
 * so the analytics views can judge attendance. RangeServiceProvider loads the work-free dates from
 * WorkFreeDayService and builds a RangeService around them, and that instance answers every day
 * lookup from a hash set. The static helpers turn active-time results into seconds: totals,
 * expected time summed over active users, average start and end times, and durations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
	public class RangeServiceProvider
	{
		private readonly WorkFreeDayService _workFreeDayService;

		public RangeServiceProvider(WorkFreeDayService workFreeDayService)
		{
			_workFreeDayService = workFreeDayService;
		}

		public async Task<RangeService> CreateAsync(CancellationToken cancellationToken) =>
			new(await _workFreeDayService.GetWorkFreeDatesAsync(cancellationToken).ConfigureAwait(false));
	}

	public class RangeService
	{
		private readonly HashSet<Date> _workFreeDays;

		public RangeService(Date[] workFreeDays)
		{
			WorkFreeDays = workFreeDays;
			// The set gives constant-time lookups and collapses duplicates, while WorkFreeDays
			// keeps the array as given.
			_workFreeDays = workFreeDays.ToHashSet();
		}

		public Date[] WorkFreeDays { get; }

		public bool IsWeekend(DateTime day) => day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

		public bool IsWorkFreeDay(DateTime day) => _workFreeDays.Contains(new Date(day));

		public bool IsWorkDay(DateTime day) => !IsWeekend(day) && !IsWorkFreeDay(day);

		public bool IsWeekend(Date day) => IsWeekend(day.StartDateTime());

		public bool IsWorkFreeDay(Date day) => _workFreeDays.Contains(day);

		public bool IsWorkDay(Date day) => IsWorkDay(day.StartDateTime());

		public DateTime[] GetAllDays(Date from, Date to, bool untilToday)
		{
			// With untilToday the list stops at today, so days after today are left out. If from
			// is after the last day, the list is empty.
			var last = untilToday ? Date.Min(to, Date.Today) : to;
			var days = new List<DateTime>();
			for (var day = from.StartDateTime(); day <= last.StartDateTime(); day = day.AddDays(1))
			{
				days.Add(day);
			}

			return days.ToArray();
		}

		public DateTime[] GetWorkDays(Date from, Date to, bool untilToday) => GetAllDays(from, to, untilToday).Where(IsWorkDay).ToArray();

		public DateTime[] GetWeekendDays(Date from, Date to) => GetAllDays(from, to, false).Where(IsWeekend).ToArray();

		public DateTime[] GetWorkFreeDays(Date from, Date to) => GetAllDays(from, to, false).Where(IsWorkFreeDay).ToArray();

		/// <summary>
		/// The day's active total in whole seconds, with any fraction dropped.
		/// </summary>
		public static int GetTotalWorkTime(GetActiveTimeDay day, ActiveTimeSource activeTimeSource) => (int)day.ActiveTotalTime.TotalSeconds;

		public static int GetTotalWorkTime(IEnumerable<GetActiveTimeDay> days, ActiveTimeSource activeTimeSource) => WorktimeService.GetTotalWorkTime(days, activeTimeSource);

		/// <summary>
		/// Each user active that day adds their own expected seconds, or the default when they have
		/// none: one user at 28800 plus one without a value and a default of 27000 gives 55800.
		/// </summary>
		public static int GetExpectedUserWorkHoursByActiveUsers(GetActiveTimeDay day, int expectedUserWorkHoursInSeconds, Dictionary<int, int> expectedWorkHoursByUser) =>
			day.UserIds.Sum(a => expectedWorkHoursByUser.GetValueOrDefault(a, expectedUserWorkHoursInSeconds));

		public static Tuple<int?, int?> GetStartAndEndTime(ActiveDaysResult result)
		{
			var days = result.Groups.SelectMany(a => a.ActiveDays).ToArray();
			// Averages over every active day of every group, so groups with more days weigh more.
			// With no days at all, both values are null.
			return days.Length == 0
				? Tuple.Create<int?, int?>(null, null)
				: Tuple.Create<int?, int?>((int)days.Average(a => a.ActiveAverageStartTime.TotalSeconds), (int)days.Average(a => a.ActiveAverageEndTime.TotalSeconds));
		}

		/// <summary>
		/// Null when either end is null, by lifted int arithmetic.
		/// </summary>
		public static int? GetDuration(int? startSeconds, int? endSeconds) => endSeconds - startSeconds;

		public static int GetDuration(TimeSpan start, TimeSpan end) => (int)(end - start).TotalSeconds;
	}

	public enum AttendanceStatus
	{
		None,
		Active,
		Absent,
	}
}
