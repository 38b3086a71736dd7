using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
	/// <summary>The work time of a user's days: worked and expected.</summary>
	public static class WorktimeService
	{
		/// <summary>The seconds expected on the days: <paramref name="expectedUserWorkHoursInSeconds"/> a day.</summary>
		public static int GetExpectedWorkTime(IEnumerable<GetActiveTimeDay> days, int expectedUserWorkHoursInSeconds) => days.Count() * expectedUserWorkHoursInSeconds;

		/// <summary>The seconds worked on the days.</summary>
		public static int GetTotalWorkTime(IEnumerable<GetActiveTimeDay> days, ActiveTimeSource activeTimeSource) =>
			days.Sum(a => RangeService.GetTotalWorkTime(a, activeTimeSource));
	}
}
