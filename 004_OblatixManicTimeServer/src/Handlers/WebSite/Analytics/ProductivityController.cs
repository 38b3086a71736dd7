/*
 * Serves authorized endpoints that report whether productivity is defined and build a one-day
 * productivity view across one or more timelines. GetActivities parses a composite key into
 * timeline keys and loads each timeline behind a read-access check. It reads each timeline's
 * activities for a day offset by the configured day start and buckets them by category group key.
 * Each default category's groups then pick up their buckets, whose intervals are joined, clipped
 * to the day and emitted under that category. Last, productive intervals overlapping unproductive
 * ones are given row 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    [Route("ui-api/analytics/productivity")]
    public class ProductivityController : Controller
    {
        private readonly ICategoryDatabase _categoryDatabase;
        private readonly ITimelineService _timelineService;
        private readonly IActivityReader _activityReader;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly TimelinesViewHelper _timelinesViewHelper;
        private readonly GlobalAppSettings _globalAppSettings;

        public ProductivityController(
            ICategoryDatabase categoryDatabase, 
            ITimelineService timelineService, 
            IActivityReader activityReader, 
            TimelineServiceHelper timelineServiceHelper,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase, 
            TimelinesViewHelper timelinesViewHelper, 
            GlobalAppSettings globalAppSettings)
        {
            _categoryDatabase = categoryDatabase;
            _timelineService = timelineService;
            _activityReader = activityReader;
            _timelineServiceHelper = timelineServiceHelper;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelinesViewHelper = timelinesViewHelper;
            _globalAppSettings = globalAppSettings;
        }

        [Authorize]
        [HttpGet]
        [Route("isDefined")]
        public async Task<bool> IsDefined(CancellationToken cancellationToken)
        {
            // Delegates to the same check GetActivities performs first, so both endpoints agree on
            // when productivity exists.
            return await _timelinesViewHelper
                .IsProductivityDefinedAsync(cancellationToken);
        }

        [Authorize]
        [HttpGet]
        [Route("getActivities")]
        public async Task<TimelineDetailsViewModel?> GetActivities(
            string timelineKey,
            string date, 
            CancellationToken cancellationToken)
        {
            // Returns null in three cases: productivity is not defined, the key cannot be parsed,
            // or it resolves to no timelines.
            var isDefined = await _timelinesViewHelper
                .IsProductivityDefinedAsync(cancellationToken);

            if (!isDefined)
            {
                return null;
            }

            if (!TryGetTimelineKeysFromProductivityTimelineKey(timelineKey, out var timelineKeys))
            {
                return null;
            }

            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // The window is one day moved by the shift in hours, so with a shift of 4 it runs from
            // 04:00 on the given date to 04:00 on the next.
            var fromTime = date.ToDate().StartDateTime().AddHours(dayStartShift);
            var toTime = fromTime.AddDays(1);

            // Any timeline the caller cannot read throws a SecurityException that fails the whole
            // request rather than being skipped.
            var timelines = await GetTimelinesForProductivityAsync(timelineKeys, cancellationToken);

            // A key with "productivity" but no second segment parses as valid with an empty key
            // list, and ends here.
            if (!timelines.Any())
            {
                return null;
            }

            var activities = new List<KeyValuePair<CategoryGroupKey, ActivityReportActivity[]>>();

            foreach (var timeline in timelines)
            {
                var report = await _activityReader
                    .GetActivitiesAsync(timeline, fromTime, toTime, cancellationToken: cancellationToken);

                // Activities without a group id are dropped; the rest are bucketed by group and
                // keyed by the timeline's schema type name plus the group's KeyHash, so the key
                // does not depend on the timeline's own group ids.
                report.Activities.Values
                    .Where(a => a.GroupId.HasValue)
                    .GroupBy(a => a.GroupId!.Value)
                    .Select(a => new KeyValuePair<CategoryGroupKey, ActivityReportActivity[]>(
                        new CategoryGroupKey(timeline.Schema.Type.Name, report.Groups[a.Key].KeyHash),
                        a.ToArray()))
                    .Each(a => activities.Add(a));
            }

            // Entries from different timelines that share a key are collapsed first, so
            // ToDictionary sees each key once and gets the concatenated activities.
            var activitiesByCategoryGroupKey = activities
                .GroupBy(a => a.Key)
                .ToDictionary(a => a.Key, a => a.SelectMany(c => c.Value).ToArray());

            var productivityGroups = new List<TimelineDetailsGroupViewModel>();
            var allProductivityActivities = new List<TimelineDetailsActivityViewModel>();

            // Every default category yields a group in the view model, even when none of its
            // category groups matched any activity.
            var productivityCategories = DefaultCategories.Get();
            foreach (var productivityCategory in productivityCategories)
            {
                var categoryGroups = await _categoryDatabase
                    .GetCategoryGroupsAsync(productivityCategory.Name, cancellationToken)
                    .ConfigureAwait(false);

                // Activities from all of this category's groups are pooled before JoinIntervals,
                // so one result spans time from several source groups.
                var activitiesByGroupName = categoryGroups
                    .Where(a => activitiesByCategoryGroupKey.ContainsKey(a.CategoryGroupKey))
                    .SelectMany(a => activitiesByCategoryGroupKey[a.CategoryGroupKey])
                    .Select(a => new Interval<DateTimeOffset>(a.StartTime, a.EndTime))
                    .JoinIntervals()
                    .Select(a => new TimelineDetailsActivityViewModel(
                        new ActivityReportActivity
                        {
                            GroupId = (int)productivityCategory.Type,
                            Name = productivityCategory.Name,
                            StartTime = a.Start,
                            EndTime = a.End
                        },
                        a.Start < fromTime ? fromTime : a.Start,
                        a.End > toTime ? toTime : a.End, removeLabels: false))
                    .OrderBy(a => a.StartTime)
                    .ToArray();

                allProductivityActivities.AddRange(activitiesByGroupName);

                productivityGroups.Add(new TimelineDetailsGroupViewModel
                {
                    GroupId = ((int)productivityCategory.Type).ToString(),
                    Color = productivityCategory.Color,
                    DisplayName = productivityCategory.Name
                });
            }

            var viewModel = new TimelineDetailsViewModel
            {
                TimelineKey = timelineKey,
                Groups = productivityGroups.ToArray(),
                Activities = allProductivityActivities.ToArray()
            };

            if (viewModel.Activities.Any())
            {
                // Sorted by group and then start time; rows are only assigned when there is at
                // least one activity.
                AssignProductivityRows(
                    viewModel.Activities.OrderBy(a => a.GroupId).ThenBy(a => a.StartTime).ToArray());
            }

            return viewModel;
        }

        private async Task<Timeline[]> GetTimelinesForProductivityAsync(string[] timelineKeys, CancellationToken cancellationToken)
        {
            var timelines = new List<Timeline>();

            foreach (var timelineKey in timelineKeys)
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken);

                // The environment is fetched only when the timeline names one, and is used to
                // resolve the device display name for the access check.
                var environment = timeline.EnvironmentId == null
                    ? null
                    : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken)
                        .ConfigureAwait(false);

                var deviceName = timeline.GetDeviceDisplayName(environment);
                var hasAccessToTimeline = await _timelineServiceHelper
                    .HasAccessToTimelineAsync(timeline.OwnerId, deviceName, TimelineAccessType.Read, cancellationToken)
                    .ConfigureAwait(false);

                if (!hasAccessToTimeline)
                {
                    throw new SecurityException("Not allowed.");
                }

                timelines.Add(timeline);
            }

            return timelines.ToArray();
        }

        private void AssignProductivityRows(TimelineDetailsActivityViewModel[] activities)
        {
            // Group ids are compared as strings because the view models carry the category enum
            // value in string form.
            var productiveId = ((int)DefaultCategoryType.Productive).ToString();
            var unproductiveId = ((int)DefaultCategoryType.Unproductive).ToString();

            // A productive activity goes to row 1 when it intersects any unproductive activity;
            // the others keep their existing row. Each productive item scans every unproductive
            // one.
            activities
                .Where(g => g.GroupId == productiveId)
                .Each(a =>
                {
                    if (activities
                        .Where(c => c.GroupId == unproductiveId)
                        .Any(d => Interval
                            .Create(d.StartTime, d.EndTime)
                            .Intersects(Interval.Create(a.StartTime, a.EndTime))))
                    {
                        a.Row = 1;
                    }
                });
        }

        /// <summary>
        /// Expects keys like "productivity;a,b", which yields ["a","b"]. The "productivity" test is
        /// a case-insensitive substring match anywhere in the key, not only in the first segment.
        /// </summary>
        private bool TryGetTimelineKeysFromProductivityTimelineKey(string? timelineKey, out string[] timelineKeys)
        {
            // Set first so the out value is defined on every return path, including the false
            // ones.
            timelineKeys = new string[0];

            if (string.IsNullOrEmpty(timelineKey))
            {
                return false;
            }

            if (!timelineKey.Contains("productivity", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var identities = timelineKey.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            // A single segment still counts as valid and leaves the key list empty. Segments after
            // the second are ignored.
            if (identities.Length < 2)
            {
                return true;
            }

            timelineKeys = identities[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            return true;
        }
    }
}
