/*
 * Serves a read-only endpoint that turns a report group type and a comma-separated list of group
 * keys into a display title. It also builds the usage view model by averaging per-day active time,
 * away time and interruption counts across every group of an active-days result. The controller
 * only reads through the injected report database. The view model's factory combines these
 * averages with grid, chart and optional details data built from the same result.
 */
using System.Linq;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.Usage;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

// ReSharper disable once CheckNamespace
// ReSharper disable once ClassWithVirtualMembersNeverInherited.Global

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
	using System;
	using Security;
	using ServerTagging;
	using Host;
	using Microsoft.Extensions.Logging;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Threading;
	using System.Threading.Tasks;
	using Microsoft.AspNetCore.Http;
	using Teams;


	[Route("ui-api/analytics/usageSingle")]
	public class UsageSingleController : Controller
	{
		private readonly IActivityReportDatabase _activityReportDatabase;

		public UsageSingleController(IActivityReportDatabase activityReportDatabase)
		{
			_activityReportDatabase = activityReportDatabase;
		}

		/// <summary>
		/// Requires an authenticated caller. The integer type is narrowed to a byte before it
		/// becomes a ReportGroupType, so only its low eight bits count: 257 is read as 1.
		/// </summary>
		[Authorize]
		[HttpGet, Route("getTitle")]
		public async Task<GroupInfo> GetTitle(int type, string groupKeys)
		{
		    GroupInfo info = new GroupInfo();
            // The keys are split on commas before each one is URL-decoded, so an encoded comma
            // inside a key survives as part of that key. The title is the returned group names
            // joined with commas, in the order the database yields them.
            ActivityReportCommonGroup[] groups = await _activityReportDatabase.GetCommonGroupsAsync(
				(ReportGroupType)((byte)type),
				groupKeys.Split(',').Select(QueryStringHelper.UrlDecode).ToArray(),
				CancellationToken.None);
			info.Title = string.Join(",", groups.Select(a => a.Name));
			return info;
		}
	}

    public class UsageViewModel
    {
        public int? AverageActiveTime { get; set; }
        public int? AverageAwayTime { get; set; }
        public double? AvgInterruptions { get; set; }
        public UsageGridData UsageGridData { get; set; }
        public UsageChartData UsageChartData { get; set; }
        public UsageDetailsGridData UsageDetailsGridData { get; set; }

        public static UsageViewModel CreateFromResult(ActiveDaysResult result, bool includeDetails, int shiftDayStart, RangeService rangeService, DayOfWeek[] daysOfWeek)
        {
            var usageGridData = UsageGridData.CreateFromResult(result);
            
            // Days from all groups are pooled, so each average below is taken per day across every
            // group, not per group. With no days, all three averages stay null.
            GetActiveTimeDay[] days = result.Groups.SelectMany(a => a.ActiveDays).ToArray();

            var tuple = RangeService.GetStartAndEndTime(result);

            // The integer casts apply to the summed seconds before dividing, so the division
            // truncates: 10000 seconds over 3 days gives 3333. Interruptions are divided as a
            // double, so 11 away periods over 3 days gives about 3.67.
            return new UsageViewModel
            {
                AvgInterruptions = !days.Any()
                    ? default(double?)
                    : days.Sum(a => a.AwayCount) / (double) days.Length,
                AverageAwayTime = !days.Any()
                    ? default(int?)
                    : (int) days.Sum(a => a.AwayTotalTime.TotalSeconds) / days.Length,
                AverageActiveTime = !days.Any()
                    ? default(int?)
                    : (int) days.Sum(a => a.ActiveTotalTime.TotalSeconds) / days.Length,
                UsageGridData = usageGridData,
                UsageChartData = UsageChartData.CreateFromResult(result, shiftDayStart, null, null),
                UsageDetailsGridData = includeDetails 
                    ? UsageDetailsGridData.CreateFromResult(result, rangeService, daysOfWeek)
                    : null
            };
        }
    }
}
