/*
 * Records that carry leave data to the leave pages: a leave with its user and dates, its expansion
 * into one entry per calendar day, per-day groupings of leave types and user names for a chart,
 * and per-type totals of working days. Only the per-day record holds logic, which turns one leave
 * into day entries inside a requested window.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Leave
{
	public sealed record LeaveWithUserAndDateTime(int Id, ServerUser User, LeaveType LeaveType, DateTime From, DateTime To, int NoOfWorkingDays);

	public sealed record LeavesByDate(DateTime Date, LeaveType Type, string DisplayName, bool IsWeekend, bool IsWorkFreeDay)
	{
		/// <summary>
		/// Clips the leave to the window by taking the later of the two starts and the earlier of
		/// the two ends. It then makes one entry for each day the range service returns, tagged
		/// with that service's weekend and work-free flags. For a leave from the 3rd to the 10th
		/// and a window from the 5th to the 31st, the span from the 5th to the 10th is passed on.
		/// </summary>
		public static LeavesByDate[] CreateFromResult(LeaveWithUserAndDateTime leave, RangeService rangeService, Date from, Date to) =>
			rangeService.GetAllDays(Shared.Date.Max(leave.From.ToDate(), from), Shared.Date.Min(leave.To.ToDate(), to), false)
				.Select(a => new LeavesByDate(a, leave.LeaveType, leave.User.DisplayName, rangeService.IsWeekend(a), rangeService.IsWorkFreeDay(a)))
				.ToArray();
	}

	public sealed record LeaveTypeWithUsernames(LeaveType Type, string[] Usernames);

	public sealed record LeaveChartViewModelItem(DateTime Date, bool IsWorkFreeDay, bool IsWeekend, LeaveTypeWithUsernames[] LeaveTypesWithUsers);

	public sealed record LeaveByTypeTotalWorkDays(LeaveType Type, int TotalWorkDays);
}
