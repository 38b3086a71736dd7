/*
 * Sums work time over days. Expected time is the day count times a per-user daily amount, and
 * total time adds each day's whole active seconds through RangeService.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
	public static class WorktimeService
	{
		public static int GetExpectedWorkTime(IEnumerable<GetActiveTimeDay> days, int expectedUserWorkHoursInSeconds) => days.Count() * expectedUserWorkHoursInSeconds;

		public static int GetTotalWorkTime(IEnumerable<GetActiveTimeDay> days, ActiveTimeSource activeTimeSource) =>
			days.Sum(a => RangeService.GetTotalWorkTime(a, activeTimeSource));
	}
}
