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
	/// <summary>Creates the <see cref="RangeService"/> of the work-free days saved now.</summary>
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

	/// <summary>The work-day calendar: Saturdays and Sundays are the weekend; a work day is neither a weekend day nor a work-free day.</summary>
	public class RangeService
	{
		private readonly HashSet<Date> _workFreeDays;

		public RangeService(Date[] workFreeDays)
		{
			WorkFreeDays = workFreeDays;
			_workFreeDays = workFreeDays.ToHashSet();
		}

		public Date[] WorkFreeDays { get; }

		public bool IsWeekend(DateTime day) => day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

		public bool IsWorkFreeDay(DateTime day) => _workFreeDays.Contains(new Date(day));

		public bool IsWorkDay(DateTime day) => !IsWeekend(day) && !IsWorkFreeDay(day);

		public bool IsWeekend(Date day) => IsWeekend(day.StartDateTime());

		public bool IsWorkFreeDay(Date day) => _workFreeDays.Contains(day);

		public bool IsWorkDay(Date day) => IsWorkDay(day.StartDateTime());

		/// <summary>The days from <paramref name="from"/> to <paramref name="to"/> (none after today when <paramref name="untilToday"/>), as midnights.</summary>
		public DateTime[] GetAllDays(Date from, Date to, bool untilToday)
		{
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

		/// <summary>The seconds worked on the day: its active time.</summary>
		public static int GetTotalWorkTime(GetActiveTimeDay day, ActiveTimeSource activeTimeSource) => (int)day.ActiveTotalTime.TotalSeconds;

		/// <summary>The seconds that the day's active users were expected to work: each its own expected time, else <paramref name="expectedUserWorkHoursInSeconds"/>.</summary>
		public static int GetExpectedUserWorkHoursByActiveUsers(GetActiveTimeDay day, int expectedUserWorkHoursInSeconds, Dictionary<int, int> expectedWorkHoursByUser) =>
			day.UserIds.Sum(a => expectedWorkHoursByUser.GetValueOrDefault(a, expectedUserWorkHoursInSeconds));

		/// <summary>The averages over all active days of the result of the day's start and end times (seconds from midnight); nulls without active days.</summary>
		public static Tuple<int?, int?> GetStartAndEndTime(ActiveDaysResult result)
		{
			var days = result.Groups.SelectMany(a => a.ActiveDays).ToArray();
			return days.Length == 0
				? Tuple.Create<int?, int?>(null, null)
				: Tuple.Create<int?, int?>((int)days.Average(a => a.ActiveAverageStartTime.TotalSeconds), (int)days.Average(a => a.ActiveAverageEndTime.TotalSeconds));
		}

		/// <summary>The seconds from start to end (seconds of the day); null when one is missing.</summary>
		public static int? GetDuration(int? startSeconds, int? endSeconds) => endSeconds - startSeconds;

		/// <summary>The seconds from start to end (times of the day).</summary>
		public static int GetDuration(TimeSpan start, TimeSpan end) => (int)(end - start).TotalSeconds;
	}

	/// <summary>A user's attendance of a day.</summary>
	public enum AttendanceStatus
	{
		None,
		Active,
		Absent,
	}
}
