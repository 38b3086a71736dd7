/*
 * Builds view data for timelines: device names, a per-user tree of environments and timelines the
 * current user may see, and timeline type names. It also lays out overlapping activities in rows
 * and derives tag names and billability. GetUserEnvironmentsAsync first loads the visible
 * timelines, the environments, the team and the server's own environment. It filters by type,
 * owner, team membership and current user, then loads the owners and groups the result by owner
 * and by environment. Every device name comes from GetDeviceName, which names the server's own
 * environment "Server".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Timelines
{
    public class TimelinesViewHelper
    {
        public const string ServerDeviceName = "Server";

        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly IUserDatabase _userDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly ICategoryDatabase _categoryDatabase;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly RequestStore _requestStore;

        public TimelinesViewHelper(TimelineServiceHelper timelineServiceHelper, TimelineEnvironmentDatabase timelineEnvironmentDatabase, IUserDatabase userDatabase,
            TeamDatabase teamDatabase, ICategoryDatabase categoryDatabase, GlobalAppSettings globalAppSettings, RequestStore requestStore)
        {
            _requestStore = requestStore;
            _timelineServiceHelper = timelineServiceHelper;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _userDatabase = userDatabase;
            _teamDatabase = teamDatabase;
            _categoryDatabase = categoryDatabase;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns "Server" for the server's own environment. Otherwise it returns the timeline's
        /// display name for its environment, passing null when the timeline has no environment id,
        /// so getEnvironment is never called with null.
        /// </summary>
        public string GetDeviceName(Timeline timeline, EnvironmentSettings deviceInfo, Func<string, TimelineEnvironment> getEnvironment) =>
            timeline.EnvironmentId == deviceInfo.EnvironmentId
                ? ServerDeviceName
                : timeline.GetDeviceDisplayName(timeline.EnvironmentId == null ? null : getEnvironment(timeline.EnvironmentId));

        /// <summary>
        /// getDeviceSystemName runs only when the ids differ, so the server's own environment needs
        /// no lookup.
        /// </summary>
        public string GetDeviceName(string environmentId, string deviceEnvironmentId, Func<string> getDeviceSystemName) =>
            environmentId == deviceEnvironmentId ? ServerDeviceName : getDeviceSystemName();

        /// <summary>
        /// Gives null when the timeline has no environment id or getEnvironment returns null.
        /// </summary>
        public string GetDeviceSystemName(Timeline timeline, EnvironmentSettings deviceInfo, Func<string, TimelineEnvironment> getEnvironment) =>
            timeline.EnvironmentId == null ? null : getEnvironment(timeline.EnvironmentId)?.Environment.DeviceSystemName;

        /// <summary>
        /// A null or empty filter matches everything. Type names compare case-insensitively, and
        /// user ids compare with the owner id as text. A team id keeps timelines whose owner and
        /// device some member includes; a team id that finds no team keeps nothing.
        /// </summary>
        public async Task<UserDetailsViewModel[]> GetUserEnvironmentsAsync(string[] timelineTypes, int? teamId, string[] userIds, bool onlyOwnTimelines,
            CancellationToken cancellationToken)
        {
            var timelines = await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(cancellationToken).ConfigureAwait(false);
            // Keyed by environment id; two environments with the same id make ToDictionary throw.
            var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Environment.EnvironmentId);
            var team = teamId == null ? null : await _teamDatabase.GetAsync(teamId.Value, cancellationToken).ConfigureAwait(false);
            // Set only when onlyOwnTimelines is true, which limits the result to the current
            // user's timelines.
            var currentUserId = onlyOwnTimelines ? _requestStore.User?.UserId : null;
            var deviceInfo = _globalAppSettings.GetSnapshot().GetEnvironment();
            // The team filter and the environment names share this rule; an environment missing
            // from the dictionary is passed on as null.
            string deviceName(Timeline a) => GetDeviceName(a, deviceInfo, b => environments.GetValueOrDefault(b));

            timelines = timelines
                .Where(a => timelineTypes == null || timelineTypes.Length == 0 || timelineTypes.Contains(a.Schema.Type.Name, StringComparer.OrdinalIgnoreCase))
                .Where(a => userIds == null || userIds.Length == 0 || userIds.Contains(a.OwnerId.ToString()))
                .Where(a => teamId == null || team?.Members.Any(m => m.Includes(a.OwnerId, deviceName(a))) == true)
                .Where(a => currentUserId == null || a.OwnerId == currentUserId)
                .ToArray();

            // Loads only the owners of the remaining timelines; an owner with no user record is
            // shown by its id.
            var users = (await _userDatabase.GetUsersAsync(cancellationToken, timelines.Select(a => a.OwnerId).Distinct().ToArray()).ConfigureAwait(false))
                .ToDictionary(a => a.UserId);
            // Users sort by display name, their environments by device name, and each
            // environment's timelines by type name. Timelines without an environment group under
            // the empty id, and each group takes its name from its first timeline.
            return timelines
                .GroupBy(a => a.OwnerId)
                .Select(a => new UserDetailsViewModel
                {
                    DisplayName = users.GetValueOrDefault(a.Key)?.DisplayName ?? a.Key.ToString(),
                    Environments = a.GroupBy(b => b.EnvironmentId ?? "")
                        .Select(b => new EnvironmentDetailsViewModel
                        {
                            EnvironmentId = b.Key,
                            DisplayName = deviceName(b.First()),
                            Timelines = b.Select(c => new EnvironmentTimelineViewModel
                            {
                                TimelineKey = c.TimelineKey,
                                TimelineTypeName = c.Schema.Type.Name,
                                TimelineTypeDisplayName = GetTimelineTypeName(c)
                            }).OrderBy(c => c.TimelineTypeName).ToArray()
                        })
                        .OrderBy(b => b.DisplayName)
                        .ToArray()
                })
                .OrderBy(a => a.DisplayName)
                .ToArray();
        }

        /// <summary>
        /// Returns true at the first default category name that has a stored category group, so the
        /// later names are not queried; false if none has one.
        /// </summary>
        public async Task<bool> IsProductivityDefinedAsync(CancellationToken cancellationToken)
        {
            foreach (var category in DefaultCategories.Get())
            {
                if ((await _categoryDatabase.GetCategoryGroupsAsync(category.Name, cancellationToken).ConfigureAwait(false)).Any())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A timeline with a source and a non-empty name shows that name. Otherwise it shows the
        /// last '/' segment of its type name, so "x/y" gives "y".
        /// </summary>
        public static string GetTimelineTypeName(Timeline timeline) =>
            timeline.Source != null && !string.IsNullOrEmpty(timeline.Name) ? timeline.Name : timeline.Schema.Type.Name.Split('/').Last();

        /// <summary>
        /// Greedy row packing: activities, sorted by start then end, go into the first row whose
        /// last end is at or before their start, or else into a new row. For A 0–10, B 5–15 and C
        /// 10–20: A takes row 0, B starts before 10 and takes row 1, and C reuses row 0.
        /// </summary>
        public static void AssignActivityRows(TimelineDetailsActivityViewModel[] activities)
        {
            var rowEnds = new List<long>();
            foreach (var activity in activities.OrderBy(a => a.StartTime).ThenBy(a => a.EndTime))
            {
                var row = rowEnds.FindIndex(a => a <= activity.StartTime);
                if (row < 0)
                {
                    row = rowEnds.Count;
                    // The placeholder 0 is replaced by the activity's end just below.
                    rowEnds.Add(0);
                }

                rowEnds[row] = activity.EndTime;
                activity.Row = row;
            }
        }

        /// <summary>
        /// Joins with ", " the names TagUtil.GetDisplayNameWithoutLabels returns for the groups'
        /// names, with null names passed as empty strings.
        /// </summary>
        public static string GetTagName(IEnumerable<ReportGroup> groups) =>
            string.Join(", ", TagUtil.GetDisplayNameWithoutLabels(groups.Select(a => a.Name ?? "").ToArray()));

        /// <summary>
        /// Billable if TagLabels marks any group's name billable or any group's IsBillable is true;
        /// a null flag counts as false.
        /// </summary>
        public static bool IsTagBillable(IEnumerable<ReportGroup> groups) => groups.Any(a => TagLabels.IsBillable(a.Name) || a.IsBillable == true);
    }
}
