/*
 * Builds category-based analytics reports by combining activity reports with category assignments.
 * For the given date range and filters, it fetches top groups of three kinds: applications, window
 * titles and websites. Each group is keyed by a schema name plus a hash of its report key, and
 * those keys are matched against category groups from the category database.
 * GetGroupsInCategoryAsync returns the matched groups of one folder, each with its share of total
 * hours. GetFoldersAsync sums matched groups per category and returns each category's share. Both
 * go through GetGroupKeysAsync, which calls GetAllGroupsAsync once per group kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroups;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    public class CategoriesReportService
    {
        private readonly TopGroupsReports _topGroupsReports;
        private readonly AnalyticsService _analyticsService;
        private readonly ICategoryDatabase _categoryDatabase;

        public CategoriesReportService(
            TopGroupsReports topGroupsReports,
            AnalyticsService analyticsService,
            ICategoryDatabase categoryDatabase)
        {
            _topGroupsReports = topGroupsReports;
            _analyticsService = analyticsService;
            _categoryDatabase = categoryDatabase;
        }

        public async Task<GroupReportViewModel[]> GetGroupsInCategoryAsync(string folderName, string from, string to, int? teamId, string[] userIds, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
        {
            // The profiler scope is disposed when the method returns, so it times all the awaited
            // calls below.
            using var _ = Profiler.Task($"{nameof(CategoriesReportService)}.{nameof(GetGroupsInCategoryAsync)}");
            
            var categoryGroups = await _categoryDatabase.GetCategoryGroupsAsync(folderName, cancellationToken).ConfigureAwait(false);

            // ToDictionary throws if two category groups share a CategoryGroupKey; the lookups
            // below rely on keys being unique.
            var categoryGroupsByKey = categoryGroups.ToDictionary(a => a.CategoryGroupKey, a => a);

            var groupKeys = await GetGroupKeysAsync(from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);

            // Report groups without a category group in this folder are dropped. GetValueOrDefault
            // always finds its key here because the Where clause has already checked ContainsKey.
            var groups = groupKeys
                .Where(a => categoryGroupsByKey.ContainsKey(a.Item1))
                .Select(a => new GroupReportViewModel(a.Item2, categoryGroupsByKey.GetValueOrDefault(a.Item1).CategoryId, a.Item3))
                .ToArray();

            var totalHours = groups.Sum(a => a.TotalHours);
            if (totalHours > 0)
            {
                // HourPercentage is a fraction rather than a value out of 100. For example, groups
                // with 3 and 1 hours get 0.75 and 0.25. When the total is zero, the percentages
                // keep their default and no division happens.
                groups.Each(a => a.HourPercentage = a.TotalHours / totalHours);
            }

            return groups;
        }

        public async Task<CategoriesReportViewModel> GetFoldersAsync(string from, string to, int? teamId, string[] userIds, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task($"{nameof(CategoriesReportService)}.{nameof(GetFoldersAsync)}");
            
            var categories = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false);

            var groupKeys = await GetGroupKeysAsync(from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
            // Category groups are fetched only for keys that appeared in the report, rather than
            // for a single folder.
            var categoryGroups = await _categoryDatabase.GetCategoryGroupsAsync(groupKeys.Select(a => a.Item1).ToArray(), cancellationToken).ConfigureAwait(false);
            
            var categoryGroupsByKey = categoryGroups.ToDictionary(a => a.CategoryGroupKey, a => a);

            // Report groups sharing a CategoryId are merged, and their hours are summed. First
            // throws if a group's CategoryId has no entry in the categories list.
            var folders = groupKeys
                .Where(a => categoryGroupsByKey.ContainsKey(a.Item1))
                .GroupBy(a => categoryGroupsByKey[a.Item1].CategoryId)
                .Select(g => new CategoryReportViewModel
                {
                    DisplayKeyId = g.Key,
                    DisplayName = categories.First(c => c.CategoryId == g.Key).Name,
                    Color = "#000000",
                    TotalHours = g.Sum(d => d.Item2.TotalHours),
                })
                .ToArray();

            var totalHours = folders.Sum(a => a.TotalHours);
            if (totalHours > 0)
            {
                folders.Each(a => a.HourPercentage = a.TotalHours / totalHours);
            }

            // CategoriesDefined tells whether any category exists at all, so it can be true while
            // Categories is empty.
            return new CategoriesReportViewModel
            {
                CategoriesDefined = categories.Any(),
                Categories = folders
            };
        }
        
        
        private async Task<Tuple<CategoryGroupKey, GroupReportResult, ReportGroupType>[]> GetGroupKeysAsync(string from, string to, int? teamId, string[] userIds, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task($"{nameof(CategoriesReportService)}.GetGroupKeys");
            
            // The three queries run one after another, each awaited before the next starts.
            var applications = await GetAllGroupsAsync(ReportGroupType.Application, from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);

            var windowTitles = await GetAllGroupsAsync(ReportGroupType.Title, from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);

            var websites = await GetAllGroupsAsync(ReportGroupType.Website, from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);

            // The result lists applications first, then titles, then websites. A key appearing
            // under more than one type stays as separate tuples, and GetFoldersAsync adds their
            // hours together.
            return applications.Concat(windowTitles).Concat(websites).Select(a => Tuple.Create(a.Item1, a.Item2, a.Item3)).ToArray();
        }

        private async Task<Tuple<CategoryGroupKey, GroupReportResult, ReportGroupType>[]> GetAllGroupsAsync(ReportGroupType groupType, string from, string to,
            int? teamId, string[] userIds, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task($"{nameof(GetAllGroupsAsync)}.{groupType}");

            var query = await _analyticsService.CreateReportQueryAsync(groupType, teamId, userIds, cancellationToken).ConfigureAwait(false);
            var result = await _topGroupsReports.GetAsync(new GetTopGroupsQuery(
                    from.ToDate(),
                    to.ToDate(),
                    AnalyticsService.ParseDaysOfWeek(daysOfWeek),
                    AnalyticsService.ParseHoursOfDay(hoursOfDay),
                    int.MaxValue,
                    query),
                cancellationToken).ConfigureAwait(false);

            // This check runs only after the report query has already executed. The group type is
            // needed to choose the schema name that prefixes every key.
            if (!query.GroupType.HasValue)
            {
                throw new InvalidOperationException($"{nameof(CommonReportQuery)}.{nameof(CommonReportQuery.GroupType)} must not be null.");
            }
            
            var schemaName = ReportGroupTypeMap.GetSchemaName(query.GroupType.Value);

            // Each result's key is hashed and paired with the schema name into a CategoryGroupKey.
            // A group matches a category only when both the schema name and the hash equal those
            // stored in the category database.
            return result
                .GroupReportResults
                .Select(a => new { Report = a, KeyHash = ReportHelper.CreateKeyHash(a.Key) })
                .Select(a => Tuple.Create(new CategoryGroupKey(schemaName, a.KeyHash), a.Report, groupType))
                .ToArray();
        }
    }
}
