using System;
using System.Linq;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Leave
{
	/// <summary>A leave with its user and type; <see cref="NoOfWorkingDays"/> when it is counted.</summary>
	public sealed record LeaveWithUserAndDateTime(int Id, ServerUser User, LeaveType LeaveType, DateTime From, DateTime To, int NoOfWorkingDays);

	/// <summary>A day of a user's leave.</summary>
	public sealed record LeavesByDate(DateTime Date, LeaveType Type, string DisplayName, bool IsWeekend, bool IsWorkFreeDay)
	{
		/// <summary>The days of the leave from <paramref name="from"/> to <paramref name="to"/>.</summary>
		public static LeavesByDate[] CreateFromResult(LeaveWithUserAndDateTime leave, RangeService rangeService, Date from, Date to) =>
			rangeService.GetAllDays(Shared.Date.Max(leave.From.ToDate(), from), Shared.Date.Min(leave.To.ToDate(), to), false)
				.Select(a => new LeavesByDate(a, leave.LeaveType, leave.User.DisplayName, rangeService.IsWeekend(a), rangeService.IsWorkFreeDay(a)))
				.ToArray();
	}

	/// <summary>The users (display names) on leave of a type.</summary>
	public sealed record LeaveTypeWithUsernames(LeaveType Type, string[] Usernames);

	public sealed record LeaveChartViewModelItem(DateTime Date, bool IsWorkFreeDay, bool IsWeekend, LeaveTypeWithUsernames[] LeaveTypesWithUsers);

	public sealed record LeaveByTypeTotalWorkDays(LeaveType Type, int TotalWorkDays);
}
