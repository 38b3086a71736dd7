/*
 * Turns an upload of written and deleted legacy folders, groups, group lists and activities into
 * numbered timeline changes. It first loads the latest stored change of every entity that the
 * upload writes, deletes or refers to, then numbers new changes after the timeline's last
 * sequence. References by source id are rewritten to the sequence of the referenced entity's
 * latest change, so an entity must be stored or written earlier in the upload than whatever refers
 * to it. SourceIdMap maps each new sequence back to its source id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.LegacyTimelines.Data;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines
{
    public record LegacyTimelineChanges(Change[] Changes, Dictionary<int, string> SourceIdMap);

    public class LegacyTimelineChangeGenerator
    {
        /// <summary>
        /// Property names read as references, matched without regard to case, with the entity type
        /// their ids name. The groupIds property holds an array.
        /// </summary>
        private static readonly Dictionary<string, int> ReferenceTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            { "parentId", EntityTypes.Folder },
            { "folderId", EntityTypes.Folder },
            { "groupId", EntityTypes.Group },
            { "groupIds", EntityTypes.Group },
            { "groupListId", EntityTypes.GroupList },
        };

        private readonly ITimelineService _timelineService;

        public LegacyTimelineChangeGenerator(ITimelineService timelineService)
        {
            _timelineService = timelineService;
        }

        public async Task<LegacyTimelineChanges> CreateChangesAsync(Timeline timeline, ActivityUpdatesResource updates, CancellationToken cancellationToken)
        {
            // Writes run folders, groups, group lists, then activities, so each entity can refer
            // to ones written before it in the same upload.
            var written = new (int EntityTypeId, LegacyEntity[] Entities)[]
            {
                (EntityTypes.Folder, updates.Folders), (EntityTypes.Group, updates.Groups),
                (EntityTypes.GroupList, updates.GroupLists), (EntityTypes.Activity, updates.Activities),
            };
            // Deletes run the other way: activities, group lists, groups, then folders.
            var deleted = new (int EntityTypeId, string[] Ids)[]
            {
                (EntityTypes.Activity, updates.DeletedActivityIds), (EntityTypes.GroupList, updates.DeletedGroupListIds),
                (EntityTypes.Group, updates.DeletedGroupIds), (EntityTypes.Folder, updates.DeletedFolderIds),
            };

            // Every written entity needs an id, since both changes and references are keyed by it.
            if (written.SelectMany(a => a.Entities ?? Array.Empty<LegacyEntity>()).Any(a => string.IsNullOrEmpty(a.Id)))
            {
                throw new ValidationException("An entity has no id.");
            }

            // The latest change of each entity that the upload names.
            var current = new Dictionary<(int, string), int>();
            // Collects each reference value, single or array with nulls skipped, plus each written
            // entity's own id and each deleted id.
            var named = written.SelectMany(a => (a.Entities ?? Array.Empty<LegacyEntity>()).SelectMany(e => e.Values
                    .Where(v => ReferenceTypes.ContainsKey(v.Key))
                    .SelectMany(v => (v.Value as JArray ?? new JArray(v.Value)).Where(t => t.Type != JTokenType.Null).Select(t => (ReferenceTypes[v.Key], (string)t)))
                    .Append((a.EntityTypeId, e.Id))))
                .Concat(deleted.SelectMany(a => (a.Ids ?? Array.Empty<string>()).Select(id => (a.EntityTypeId, id))));
            foreach (var type in named.GroupBy(a => a.Item1))
            {
                var known = await _timelineService.GetEntityChangeIdsAsync(timeline.TimelineKey, type.Key, type.Select(a => a.Item2).Distinct().ToArray(), cancellationToken);
                // Each returned pair records that id's latest stored change in current.
                known.ToList().ForEach(a => current[(type.Key, a.Key)] = a.Value);
            }

            var sequence = timeline.GetLastChangeId()?.Sequence ?? 0;
            var changes = new List<Change>();
            var sourceIdMap = new Dictionary<int, string>();

            void Add(ChangeType changeType, int entityTypeId, string id, JObject values)
            {
                int? previous = current.TryGetValue((entityTypeId, id), out var previousSequence) ? previousSequence : null;
                // A create for an entity that already has a change becomes an update pointing to
                // it. With a last sequence of 10, writing group g1 twice gives a create at 11,
                // then an update at 12 whose previous is 11.
                var change = new Change(++sequence, changeType == ChangeType.Create && previous != null ? ChangeType.Update : changeType, entityTypeId, previous, values);
                changes.Add(change);
                sourceIdMap[change.Sequence] = id;
                // Later changes and references in the same upload see this change as the entity's
                // latest.
                current[(entityTypeId, id)] = change.Sequence;
            }

            JToken Resolve(string name, JToken value)
            {
                if (!ReferenceTypes.TryGetValue(name, out var entityTypeId) || value.Type == JTokenType.Null)
                {
                    return value;
                }

                int Find(JToken id) => current.TryGetValue((entityTypeId, (string)id), out var found)
                    ? found
                    : throw new ValidationException($"Unknown {name} '{id}'.");

                // A reference to an id that has no change, either stored or earlier in this
                // upload, throws ValidationException.
                return value is JArray ids ? new JArray(ids.Select(Find)) : new JValue(Find(value));
            }

            foreach (var (entityTypeId, entities) in written)
            {
                foreach (var entity in entities ?? Array.Empty<LegacyEntity>())
                {
                    Add(ChangeType.Create, entityTypeId, entity.Id, new JObject(entity.Values.Select(a => new JProperty(a.Key, Resolve(a.Key, a.Value)))));
                }
            }

            foreach (var (entityTypeId, ids) in deleted)
            {
                // An id with no known change is skipped rather than reported as an error.
                foreach (var id in (ids ?? Array.Empty<string>()).Where(a => current.ContainsKey((entityTypeId, a))))
                {
                    Add(ChangeType.Delete, entityTypeId, id, null);
                }
            }

            return new LegacyTimelineChanges(changes.ToArray(), sourceIdMap);
        }
    }
}
