/*
 * Serves authorized analytics endpoints under ui-api/analytics/usageAll. The root route parses
 * query-string text into typed filters before calling TopGroupsReportService. The folder routes
 * pass the raw strings straight to CategoriesReportService.
 */
namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
	using Shared;
	using Shared.Helpers;
	using Shared.Reporting;
	using global::System.Linq;
	using global::System.Threading;
	using global::System.Threading.Tasks;
	using Microsoft.AspNetCore.Authorization;
	using Microsoft.AspNetCore.Mvc;

	[Route("ui-api/analytics/usageAll")]
	public class UsageAllController : Controller
	{
		readonly TopGroupsReportService _topGroupsReportService;
		readonly CategoriesReportService _categoriesReportService;

		public UsageAllController(TopGroupsReportService topGroupsReportService, CategoriesReportService categoriesReportService)
		{
			_topGroupsReportService = topGroupsReportService;
			_categoriesReportService = categoriesReportService;
		}

		[HttpGet("")]
		[Authorize]
		public async Task<GroupReportViewModel[]?> Get(string types, string from, string to, int? teamId, string[] userIds, int maxResultCount, string daysOfWeek, string hoursOfDay, int startAt, CancellationToken cancellationToken)
		{
			// types is a comma-separated list of numeric group-type codes, for example "1,3" gives
			// two ReportGroupType values. Each entry is parsed as an int and narrowed to byte
			// before the enum cast, and a non-numeric entry throws a FormatException.
			var groupTypes = types.Split(",").Select(a => (ReportGroupType) (byte) int.Parse(a)).ToArray();
			return await _topGroupsReportService.GetReportAsync(
                groupTypes,
                teamId,
                userIds,
                from.ToDate(),
                to.ToDate(),
                AnalyticsService.ParseDaysOfWeek(daysOfWeek),
                AnalyticsService.ParseHoursOfDay(hoursOfDay),
                startAt,
                maxResultCount,
                cancellationToken);
		}

		[HttpGet("getGroupsInServerFolder")]
		[Authorize]
		public async Task<GroupReportViewModel[]?> GetGroupsInServerFolder(string folderName, string from, string to, int? teamId, string[] userIds, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
		{
			// folderName arrives URL-encoded and is decoded before being used as the category
			// name.
			return await _categoriesReportService.GetGroupsInCategoryAsync(QueryStringHelper.UrlDecode(folderName), from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken);
		}

		[HttpGet("getFolders")]
		[Authorize]
		public async Task<CategoriesReportViewModel> GetFolders(string from, string to, int? teamId, string[] userIds, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
		{
			return await _categoriesReportService.GetFoldersAsync(from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken);
		}
	}
}
