/*
 * Shapes timelines into API resources. The short Create fills in identity, type, owner,
 * environment, update state and links. The long Create adds the activity data from an activity
 * reader result, turning folders, groups, group lists and activities into legacy entities whose
 * ids prefer the stored source id over the numeric id. TimelinesResource builds one resource per
 * timeline. Wherever a legacy timeline id is given, it replaces the timeline key as the id in
 * URLs, TimelineId and the update state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.LegacyTimelines.Data;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Resources
{
    public class TimelineResource
    {
        public string TimelineId { get; set; }

        public string TimelineKey { get; set; }

        public string Name { get; set; }

        public TimelineTypeResource TimelineType { get; set; }

        public OwnerResource Owner { get; set; }

        public dynamic ClientEnvironment { get; set; }

        public string DeviceDisplayName { get; set; }

        public UpdateStateResource UpdateState { get; set; }

        public Link[] Links { get; set; }

        public string Timestamp { get; set; }

        public LegacyEntity[] Folders { get; set; }

        public LegacyEntity[] Groups { get; set; }

        public LegacyEntity[] GroupLists { get; set; }

        public LegacyEntity[] Activities { get; set; }

        public string[] DeletedActivityIds { get; set; }

        public string[] DeletedGroupListIds { get; set; }

        public string[] DeletedGroupIds { get; set; }

        public string[] DeletedFolderIds { get; set; }

        /// <summary>
        /// Builds the basic resource first, then adds the timestamp and the four entity lists from
        /// activities.
        /// </summary>
        public static TimelineResource Create(IUris uris, int currentUserId, ServerUser owner, Timeline timeline, TimelineEnvironment environment,
            DateTime fromTime, DateTime toTime, int? updatedAfterSequence, RandomSequence position, bool isUpdating, string legacyTimelineId, ActivityReaderResult activities)
        {
            var resource = Create(uris, currentUserId, owner, timeline, environment, isUpdating, legacyTimelineId);
            // A reference is resolved to the referenced group's source id when that group is in
            // the result; otherwise the number is written as text. For example, a missing group 42
            // gives "42", which matches the Id that CreateEntity gives a group without a source
            // id.
            string GroupId(int id) => activities.Groups.GetValueOrDefault(id)?.SourceId ?? id.ToString(CultureInfo.InvariantCulture);
            string GroupListId(int id) => activities.GroupLists.GetValueOrDefault(id)?.SourceId ?? id.ToString(CultureInfo.InvariantCulture);
            // Timestamp stays null when no position is given.
            resource.Timestamp = position?.Format();
            resource.Folders = activities.Folders.Values.Select(a => CreateEntity(a.SourceId, a.FolderId, a.Values)).ToArray();
            // The named values are written after the stored Other JSON, so they override keys of
            // the same name from it.
            resource.Groups = activities.Groups.Values.Select(a => CreateEntity(a.SourceId, a.GroupId, a.Other,
                ("displayName", a.Name), ("key", a.Key), ("color", a.Color), ("groupType", a.GroupType), ("isBillable", a.IsBillable))).ToArray();
            resource.GroupLists = activities.GroupLists.Values.Select(a => CreateEntity(a.SourceId, a.GroupListId, a.Other,
                ("displayName", a.Name), ("key", a.Key), ("color", a.Color), ("isBillable", a.IsBillable), ("groupIds", a.GroupIds.Select(GroupId).ToArray()))).ToArray();
            // A null GroupId or GroupListId gives a null value, which CreateEntity skips. The key
            // then keeps any value from Other, or is absent.
            resource.Activities = activities.Activities.Values.Select(a => CreateEntity(a.SourceId, a.ActivityId, a.Other,
                ("displayName", a.Name), ("groupId", a.GroupId == null ? null : GroupId(a.GroupId.Value)),
                ("groupListId", a.GroupListId == null ? null : GroupListId(a.GroupListId.Value)), ("startTime", a.StartTime), ("endTime", a.EndTime),
                ("isActive", a.IsActive), ("isBillable", a.IsBillable), ("notes", a.Notes))).ToArray();
            return resource;
        }

        /// <summary>
        /// Builds one entity: first the stored extra JSON, then the non-null named values on top of
        /// it.
        /// </summary>
        private static LegacyEntity CreateEntity(string sourceId, int id, string other, params (string Name, object Value)[] values)
        {
            // The source id wins when it is present. For example, a null source id and id 7 give
            // "7".
            var entity = new LegacyEntity { Id = sourceId ?? id.ToString(CultureInfo.InvariantCulture) };
            // DateParseHandling.None keeps date-like strings as plain strings, so they are
            // returned in their stored text rather than reformatted.
            var otherValues = other == null ? new JObject() : JsonConvert.DeserializeObject<JObject>(other, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            foreach (var value in otherValues.Properties())
            {
                entity.Values[value.Name] = value.Value;
            }

            // Null values are skipped, so a key from other is not overwritten with null.
            foreach (var value in values.Where(a => a.Value != null))
            {
                entity.Values[value.Name] = JToken.FromObject(value.Value);
            }

            return entity;
        }

        /// <summary>
        /// Builds the resource without activity data: its links, identity, type, owner, environment
        /// and update state.
        /// </summary>
        public static TimelineResource Create(IUris uris, int currentUserId, ServerUser owner, Timeline timeline, TimelineEnvironment environment,
            bool isUpdating, string legacyTimelineId)
        {
            // The legacy id takes precedence over the timeline key in every URL and in TimelineId.
            var timelineId = legacyTimelineId ?? timeline.TimelineKey;
            var links = new[] { new Link("self", uris.Timeline(timelineId)), new Link("manictime/activities", uris.Activities(timelineId)) };
            // Only the timeline's owner gets the activityupdates link. Other users see self and
            // activities only.
            if (currentUserId == timeline.OwnerId)
            {
                links = links.Append(new Link("manictime/activityupdates", uris.ActivityUpdates(timelineId))).ToArray();
            }

            return new TimelineResource
            {
                TimelineId = timelineId,
                TimelineKey = timeline.TimelineKey,
                Name = timeline.Name,
                TimelineType = TimelineTypeResource.Create(timeline),
                Owner = OwnerResource.Create(owner),
                ClientEnvironment = environment?.Environment,
                DeviceDisplayName = timeline.GetDeviceDisplayName(environment),
                UpdateState = UpdateStateResource.Create(timeline, isUpdating, legacyTimelineId),
                Links = links,
            };
        }
    }

    public class TimelinesResource
    {
        public TimelineResource[] Timelines { get; set; }

        public Link[] Links { get; set; }

        /// <summary>
        /// Builds resources for all timelines, looking up each owner and lock state through the
        /// given callbacks and awaiting each legacy id.
        /// </summary>
        public static async Task<TimelinesResource> CreateAsync(IUris uris, int currentUserId, Timeline[] timelines, TimelineEnvironment[] environments,
            Func<int, ServerUser> getUser, Func<string, bool> isLocked, Func<string, CancellationToken, Task<string>> getLegacyTimelineId,
            CancellationToken cancellationToken)
        {
            // ToDictionary throws on a duplicate environment id.
            var environmentsById = environments.ToDictionary(a => a.Environment.EnvironmentId);
            var resources = new TimelineResource[timelines.Length];
            // Legacy ids are awaited one timeline at a time, so the resources keep the order of
            // the timelines array.
            for (var i = 0; i < timelines.Length; i++)
            {
                var timeline = timelines[i];
                // A timeline with no EnvironmentId, or with an id that is not among the
                // environments, gets a null environment.
                resources[i] = TimelineResource.Create(uris, currentUserId, getUser(timeline.OwnerId), timeline,
                    timeline.EnvironmentId == null ? null : environmentsById.GetValueOrDefault(timeline.EnvironmentId),
                    isLocked(timeline.TimelineKey), await getLegacyTimelineId(timeline.PublishKey, cancellationToken));
            }

            return new TimelinesResource { Timelines = resources, Links = new[] { new Link("self", uris.Timelines()) } };
        }
    }

    public class TimelineTypeResource
    {
        public string TypeName { get; set; }

        public string GenericTypeName { get; set; }

        public static TimelineTypeResource Create(Timeline timeline)
        {
            var type = timeline.Schema.Type;
            // When the schema type has no base type, its own name is also passed as the generic
            // type name.
            var (typeName, genericTypeName) = LegacyTimelineTypeSchemaMap.GetTimelineTypeAndGenericType(type.Name, type.BaseType?.Name ?? type.Name);
            return new TimelineTypeResource { TypeName = typeName, GenericTypeName = genericTypeName };
        }
    }

    public class OwnerResource
    {
        public int UserId { get; set; }

        public string Username { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// A null user gives a null owner instead of an empty one.
        /// </summary>
        public static OwnerResource Create(ServerUser user) =>
            user == null ? null : new OwnerResource { UserId = user.UserId, Username = user.Username, DisplayName = user.DisplayName };
    }

    public class UpdateStateResource
    {
        public string TimelineId { get; set; }

        public string UpdateKey { get; set; }

        public string UpdateData { get; set; }

        public bool IsUpdating { get; set; }

        public string LastChangeId { get; set; }

        /// <summary>
        /// UpdateKey, UpdateData and LastChangeId are null when the timeline has no device update
        /// state or last change.
        /// </summary>
        public static UpdateStateResource Create(Timeline timeline, bool isUpdating, string legacyTimelineId) => new()
        {
            TimelineId = legacyTimelineId ?? timeline.TimelineKey,
            UpdateKey = timeline.DeviceUpdateState?.UpdateKey,
            UpdateData = timeline.DeviceUpdateState?.UpdateData,
            IsUpdating = isUpdating,
            LastChangeId = timeline.GetLastChangeId()?.Format(),
        };
    }

    /// <summary>
    /// Body carrying only a device display name for a timeline update.
    /// </summary>
    public class UpdateTimelineResource
    {
        public string UpdateDeviceDisplayName { get; set; }
    }
}
