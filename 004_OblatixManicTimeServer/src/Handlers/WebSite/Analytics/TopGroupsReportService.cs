/*
 * Builds ranked "top groups" analytics reports. For each requested group type, it asks
 * AnalyticsService for a report query and fetches that type's top groups. It then merges the
 * results of all types into one list ranked by hours and pages that list. Finally it looks up each
 * group's category by schema name and key hash. A second path reshapes the categories report into
 * the same view model, ranked by share of hours.
 */
namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    using Shared;
    using Shared.Categories;
    using Shared.Helpers;
    using Shared.Reporting;
    using Shared.Reporting.CommonQueries;
    using Shared.Reporting.ReportQueries.TopGroups;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class TopGroupsReportService
    {
        readonly AnalyticsService _analyticsService;
        readonly TopGroupsReports _topGroupsReports;
        readonly ICategoryDatabase _categoryDatabase;
        readonly CategoriesReportService _categoriesReportService;

        public TopGroupsReportService(
            AnalyticsService analyticsService,
            TopGroupsReports topGroupsReports,
            ICategoryDatabase categoryDatabase,
            CategoriesReportService categoriesReportService)
        {
            _analyticsService = analyticsService;
            _topGroupsReports = topGroupsReports;
            _categoryDatabase = categoryDatabase;
            _categoriesReportService = categoriesReportService;
        }

        public async Task<GroupReportViewModel[]> GetReportAsync(
            ReportGroupType[] groupTypes,
            int? teamId,
            string[] userIds,
            Date? from,
            Date? to,
            DayOfWeek[] daysOfWeek,
            int[] hoursOfDay,
            int startAt,
            int maxResultCount,
            CancellationToken cancellationToken)
        {
            var results = new System.Collections.Generic.List<TopGroupsReportsResult>();
            foreach (var groupType in groupTypes)
            {
                var reportQuery = await _analyticsService.CreateReportQueryAsync(
                    groupType,
                    teamId,
                    userIds,
                    cancellationToken,
                    false);
                // A query without a group type stops the whole report with an exception instead of
                // skipping that type.
                if (!reportQuery.GroupType.HasValue)
                {
                    throw new InvalidOperationException($"{nameof(CommonReportQuery)}.{nameof(CommonReportQuery.GroupType)} must not be null.");
                }

                // Each type is asked for startAt + maxResultCount rows because paging happens only
                // after all types are merged. For example, startAt 20 and maxResultCount 10
                // fetches 30 rows per type, then the merged list skips 20 and takes 10.
                var topGroupsResult = await _topGroupsReports.GetAsync(
                    new GetTopGroupsQuery(
                        from,
                        to,
                        daysOfWeek,
                        hoursOfDay,
                        startAt + maxResultCount,
                        reportQuery),
                    cancellationToken);

                results.Add(topGroupsResult);
            }

            // The total adds up the TotalHours of every type's result before paging, so each view
            // model is measured against all types, not just the returned page.
            var totalHours = results.Sum(a => a.TotalHours);
            var groupsWithKeyHashes = results.SelectMany(a => a.GroupReportResults)
                .OrderByDescending(a => a.TotalHours)
                .Select(a => new
                {
                    Group = a,
                    KeyHash = ReportHelper.CreateKeyHash(a.Key)
                })
                .Skip(startAt)
                .Take(maxResultCount)
                .ToArray();
            // A category lookup key pairs the schema name of the group's type with a hash of the
            // group key, so equal keys under different group types stay distinct.
            var groupKeys = groupsWithKeyHashes.Select(a => new CategoryGroupKey(
                ReportGroupTypeMap.GetSchemaName(a.Group.ReportGroupType), a.KeyHash)).ToArray();
            var groups = await _categoryDatabase.GetCategoryGroupsAsync(groupKeys, cancellationToken);
            var groupFolderIds = groups.ToDictionary(a => a.CategoryGroupKey, a => (int?)a.CategoryId);
            // Groups not filed under any category have no dictionary entry, so their category id
            // comes back null.
            var viewModels = groupsWithKeyHashes.Select(a =>
                    new GroupReportViewModel(
                        a.Group,
                        groupFolderIds.GetValueOrDefault(new CategoryGroupKey(ReportGroupTypeMap.GetSchemaName(a.Group.ReportGroupType), a.KeyHash)),
                        a.Group.ReportGroupType,
                        totalHours
                    )
                )
                .ToArray();

            return viewModels;
        }

        /// <summary>
        /// Returns null when no categories are defined, so callers can tell that case from an empty
        /// list. Otherwise categories are ordered by hour percentage and cut to maxResultCount,
        /// with no starting offset.
        /// </summary>
        public async Task<GroupReportViewModel[]?> GetCategoriesReportAsync(
            string from,
            string to,
            int? teamId,
            string[] userIds,
            int maxResultCount,
            string daysOfWeek,
            string hoursOfDay,
            System.Threading.CancellationToken cancellationToken)
        {
            var report = await _categoriesReportService.GetFoldersAsync(from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
            if (!report.CategoriesDefined)
            {
                return null;
            }

            return report.Categories
                .OrderByDescending(a => a.HourPercentage)
                .Take(maxResultCount)
                .Select(a => new GroupReportViewModel
                {
                    DisplayKey = a.DisplayKey,
                    DisplayKeyId = a.DisplayKeyId,
                    DisplayName = a.DisplayName,
                    Color = a.Color,
                    GroupType = ReportGroupType.Category,
                    TotalHours = a.TotalHours,
                    HourPercentage = a.HourPercentage
                })
                .ToArray();
        }
    }
}
