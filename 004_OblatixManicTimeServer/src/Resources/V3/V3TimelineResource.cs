/*
 * Builds the V3 timeline representation: key, name, schema, visible properties, owner,
 * environment, update state, last change id, optional entities and time range, and links. The
 * short Create overload takes the change id from the timeline and passes no time range.
 * V3TimelinesResource calls that overload for every timeline in a list. It resolves owners, lock
 * state and flags through caller-supplied functions, looks up environments by id, and passes no
 * entities. V3SchemaResource also works in reverse, turning a posted schema description back into
 * a ChangeLogSchema. TimelineUpdateState hands out one of two shared instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Resources.V3;

public class V3TimelineResource
{
    public string TimelineKey { get; set; }

    public string Name { get; set; }

    public V3SchemaResource Schema { get; set; }

    public V3TimelinePropertyResource[] Properties { get; set; }

    public bool? Republish { get; set; }

    public V3OwnerResource Owner { get; set; }

    public string EnvironmentId { get; set; }

    public string DeviceDisplayName { get; set; }

    public TimelineUpdateState UpdateState { get; set; }

    public string LastChangeId { get; set; }

    public bool IsServerTagTimeline { get; set; }

    public bool CanAddActivity { get; set; }

    public object[] Entities { get; set; }

    public DateTime? FromTime { get; set; }

    public DateTime? ToTime { get; set; }

    public V3Link[] Links { get; set; }

    /// <summary>
    /// Passes null for fromTime and toTime and uses the timeline's own last change id.
    /// </summary>
    public static V3TimelineResource Create(IUris uris, int currentUserId, ServerUser owner, Timeline timeline, TimelineEnvironment environment,
        TimelineUpdateState updateState, Func<TimelineProperty, V3TimelinePropertyResource> createProperty, object[] entities,
        bool isServerTagTimeline, bool canAddActivity) =>
        Create(uris, currentUserId, owner, timeline, environment, updateState, createProperty, entities, null, null, timeline.GetLastChangeId(), isServerTagTimeline, canAddActivity);

    public static V3TimelineResource Create(IUris uris, int currentUserId, ServerUser owner, Timeline timeline, TimelineEnvironment environment,
        TimelineUpdateState updateState, Func<TimelineProperty, V3TimelinePropertyResource> createProperty, object[] entities,
        DateTime? fromTime, DateTime? toTime, RandomSequence changeId, bool isServerTagTimeline, bool canAddActivity)
    {
        // The self and activities links are always present; the environment link is added only
        // when the timeline has an environment id.
        var links = new List<V3Link> { new("self", uris.Timeline(timeline.TimelineKey)), new("manictime/activities", uris.Activities(timeline.TimelineKey)) };
        if (timeline.EnvironmentId != null)
        {
            links.Add(new V3Link("manictime/environment", uris.Environment(timeline.EnvironmentId)));
        }

        // Properties for which createProperty returns null are dropped, so that delegate decides
        // what is hidden. A null owner gives a null Owner, and a null changeId gives a null
        // LastChangeId.
        return new V3TimelineResource
        {
            TimelineKey = timeline.TimelineKey,
            Name = timeline.Name,
            Schema = V3SchemaResource.Create(timeline.Schema),
            Properties = timeline.Properties.Values.Select(createProperty).Where(a => a != null).ToArray(),
            Owner = V3OwnerResource.Create(owner, currentUserId),
            EnvironmentId = timeline.EnvironmentId,
            DeviceDisplayName = timeline.GetDeviceDisplayName(environment),
            UpdateState = updateState,
            LastChangeId = changeId?.Format(),
            IsServerTagTimeline = isServerTagTimeline,
            CanAddActivity = canAddActivity,
            Entities = entities,
            FromTime = fromTime,
            ToTime = toTime,
            Links = links.ToArray(),
        };
    }
}

public class V3TimelinesResource
{
    public V3TimelineResource[] Timelines { get; set; } = Array.Empty<V3TimelineResource>();

    public V3Link[] Links { get; set; }

    public static V3TimelinesResource Create(IUris uris, int currentUserId, Timeline[] timelines, TimelineEnvironment[] environments,
        Func<TimelineProperty, V3TimelinePropertyResource> createProperty, Func<int, ServerUser> getUser, Func<string, bool> isLocked,
        Func<string, bool> isServerTagTimeline, Func<string, bool> canAddActivity)
    {
        // Environments are keyed by their id; two environments with the same id make ToDictionary
        // throw.
        var environmentsById = environments.ToDictionary(a => a.Environment.EnvironmentId);
        // A timeline without an environment id gets a null environment, and an id that is not in
        // the dictionary also gives null. The isLocked result becomes the update state, and
        // Entities is always null here.
        return new V3TimelinesResource
        {
            Timelines = timelines
                .Select(a => V3TimelineResource.Create(uris, currentUserId, getUser(a.OwnerId), a,
                    a.EnvironmentId == null ? null : environmentsById.GetValueOrDefault(a.EnvironmentId),
                    TimelineUpdateState.Get(isLocked(a.TimelineKey)), createProperty, null, isServerTagTimeline(a.TimelineKey), canAddActivity(a.TimelineKey)))
                .ToArray(),
            Links = new[] { new V3Link("self", uris.Timelines()) },
        };
    }
}

public class V3SchemaResource
{
    public string Name { get; set; }

    public string Version { get; set; }

    public string BaseSchemaName { get; set; }

    /// <summary>
    /// BaseSchemaName is null when the schema type has no base type.
    /// </summary>
    public static V3SchemaResource Create(ChangeLogSchema schema) =>
        new() { Name = schema.Type.Name, Version = schema.Type.Version, BaseSchemaName = schema.Type.BaseType?.Name };

    /// <summary>
    /// A name that matches a known schema returns that schema, but only when BaseSchemaName is
    /// absent or equals the known schema's base name; a mismatch returns null. An unknown name is
    /// accepted only on top of the Group or GroupList schema, and creates an inherited schema. For
    /// example, a new name with BaseSchemaName naming the Group schema and Version "2.1" inherits
    /// with version 2.1. If Version is missing or unparsable, the version is 1.0.0.0.
    /// </summary>
    public ChangeLogSchema CreateSchema()
    {
        // A null name is looked up as the empty string.
        var known = ChangeLogSchemas.GetByName(Name ?? "");
        if (known != null)
        {
            return BaseSchemaName == null || BaseSchemaName == known.Type.BaseType?.Name ? known : null;
        }

        var baseSchema = BaseSchemaName == null ? null : ChangeLogSchemas.GetByName(BaseSchemaName);
        // Returns null for an empty name, or for a base that is missing, unknown or anything other
        // than Group or GroupList.
        if (string.IsNullOrEmpty(Name) || (baseSchema != ChangeLogSchemas.Group && baseSchema != ChangeLogSchemas.GroupList))
        {
            return null;
        }

        return baseSchema.CreateInherited(Name, System.Version.TryParse(Version, out var version) ? version : new Version(1, 0, 0, 0));
    }
}

public class V3TimelinePropertyResource
{
    public string Name { get; set; }

    public string Value { get; set; }

    public string ValueHash { get; set; }

    /// <summary>
    /// Private properties map to null, which Create then filters out, so they never reach the
    /// response.
    /// </summary>
    public static V3TimelinePropertyResource CreateDefault(TimelineProperty property) =>
        property.IsPrivate ? null : new V3TimelinePropertyResource { Name = property.Name, Value = property.Value, ValueHash = property.ValueHash };
}

public class V3OwnerResource
{
    public int UserId { get; set; }

    public string Username { get; set; }

    public string DisplayName { get; set; }

    public bool IsCurrentUser { get; set; }

    /// <summary>
    /// A null user gives a null owner. IsCurrentUser is true only when the owner's id equals the
    /// requesting user's id.
    /// </summary>
    public static V3OwnerResource Create(ServerUser user, int currentUserId) => user == null
        ? null
        : new V3OwnerResource { UserId = user.UserId, Username = user.Username, DisplayName = user.DisplayName, IsCurrentUser = user.UserId == currentUserId };
}

public class TimelineUpdateState
{
    /// <summary>
    /// Only these two instances exist, because the init accessor is private, so every call to Get
    /// with the same flag returns the same object.
    /// </summary>
    private static readonly TimelineUpdateState Updating = new() { IsUpdating = true };
    private static readonly TimelineUpdateState NotUpdating = new() { IsUpdating = false };

    public bool IsUpdating { get; private init; }

    public static TimelineUpdateState Get(bool isUpdating) => isUpdating ? Updating : NotUpdating;
}
