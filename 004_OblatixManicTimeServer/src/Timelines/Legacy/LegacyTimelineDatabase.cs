/*
 * Maps legacy timeline ids and publish keys to base timelines through stored LegacyTimelineDto
 * documents. An in-memory snapshot of those documents is built lazily, once, under an async lock.
 * While building it, documents whose (TimelineKey, PublishKey) pair matches no current timeline
 * are left out and deleted from the store. Lookups read the snapshot and then fetch the live
 * timeline from the timeline service. When a cached entry's timeline is gone or has a different
 * publish key, the snapshot is cleared and the lookup runs again against a rebuilt one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Timelines.Legacy
{
    public class LegacyTimelineDatabase : IDocumentDatabase
    {
        private readonly DocumentDatabase _documentDatabase;
        private readonly ITimelineService _timelineService;

        /// <summary>
        /// Null means not built. It is replaced as a whole and read without a lock.
        /// </summary>
        private LegacyTimelineDatabaseCache _cache;
        /// <summary>
        /// ClearCache takes _syncRoot, while building takes _asyncLock.
        /// </summary>
        private readonly object _syncRoot = new();
        private readonly AsyncLock _asyncLock = new();

        public LegacyTimelineDatabase(DocumentDatabase documentDatabase, ITimelineService timelineService)
        {
            _documentDatabase = documentDatabase;
            _timelineService = timelineService;
        }

        public async Task<string> GetLegacyTimelineIdAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            var cache = await EnsureCacheCreatedAsync(cancellationToken).ConfigureAwait(false);
            return cache.GetLegacyTimelineId(timelinePublishKey);
        }

        /// <summary>
        /// The argument may be a legacy id or a timeline key. When it matches a cached legacy id,
        /// that entry's base TimelineKey is looked up; otherwise the value goes to the timeline
        /// service as it is.
        /// </summary>
        public async Task<Timeline> GetTimelineAsync(string timelineIdOrKey, CancellationToken cancellationToken)
        {
            var cache = await EnsureCacheCreatedAsync(cancellationToken).ConfigureAwait(false);
            var legacyTimeline = cache.GetTimeline(timelineIdOrKey);

            var timeline = await _timelineService.GetTimelineAsync(legacyTimeline?.TimelineKey ?? timelineIdOrKey, cancellationToken).ConfigureAwait(false); 
            if (legacyTimeline is not null)
            {
                if (timeline is null || timeline.PublishKey != legacyTimeline.PublishKey)
                {
                    // Cached base timeline was deleted. Clear cache and try again
                    ClearCache();
                    // The retry relies on the rebuild dropping the stale entry; if the rebuilt
                    // snapshot still held it, this call would recurse again.
                    timeline = await GetTimelineAsync(timelineIdOrKey, cancellationToken).ConfigureAwait(false);
                }
            }

            return timeline;
        }

        public void ClearCache()
        {
            lock (_syncRoot)
            {
                _cache = null;
            }
        }

        private async Task<LegacyTimelineDatabaseCache> EnsureCacheCreatedAsync(CancellationToken cancellationToken)
        {
            // Double-checked: a fast unlocked read, then a re-read inside the lock, so concurrent
            // first callers build the snapshot only once.
            var cache = _cache;
            if (cache is null)
            {
                using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
                {
                    cache = _cache;
                    if (cache is null)
                    {
                        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
                        var timelinePublishKeys = timelines.ToHashSet(a => (a.TimelineKey, a.PublishKey));

                        var timelineDtos = await _documentDatabase.GetAsync<LegacyTimelineDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);

                        // Delete legacy timelines that do not have corresponding timeline
                        var existingTimelineDtos = timelineDtos.Where(a => timelinePublishKeys.Contains((a.TimelineKey, a.PublishKey)));

                        // ToDictionary throws on a duplicate LegacyTimelineId, and the next line
                        // throws on a duplicate PublishKey.
                        var timelineByLegacyTimelineId = existingTimelineDtos.ToDictionary(a => a.LegacyTimelineId);
                        var legacyTimelineIdByTimelinePublishKey = timelineByLegacyTimelineId.Values.ToDictionary(a => a.PublishKey, a => a.LegacyTimelineId);

                        // Example: three stored documents of which one has no matching pair give 3
                        // versus 2, so that one is deleted.
                        if (timelineDtos.Length != timelineByLegacyTimelineId.Count)
                        {
                            // There are some deleted timelines. Clean them up.
                            var deletedTimelineByLegacyTimelineId = timelineDtos.Where(a => !timelineByLegacyTimelineId.ContainsKey(a.LegacyTimelineId));
                            // The documents are deleted by TimelineKey because Configure makes
                            // TimelineKey the document id.
                            var deletedTimelineKeys = deletedTimelineByLegacyTimelineId.Select(a => a.TimelineKey).ToArray();
                            await _documentDatabase.DeleteAsync<LegacyTimelineDto>(DocumentQuery.All.WithIds(deletedTimelineKeys), cancellationToken).ConfigureAwait(false);
                        }

                        cache = new LegacyTimelineDatabaseCache(new ReadOnlyDictionary<string, string>(legacyTimelineIdByTimelinePublishKey), new ReadOnlyDictionary<string, LegacyTimelineDto>(timelineByLegacyTimelineId));
                        _cache = cache;
                    }
                }
            }

            return cache;
        }

        void IDocumentDatabase.Configure()
        {
            // TimelineKey becomes the non-Guid document id and LegacyTimelineId the key, matching
            // the lookups used by the cache.
            _documentDatabase.Configure<LegacyTimelineDto>(DocumentConfiguration
                .Create<LegacyTimelineDto>()
                .SetDocumentType("LegacyTimeline")
                .SetId(t => t.TimelineKey, isGuid: false)
                .DisableSequence()
                .SetKey(t => t.LegacyTimelineId, false));
        }
    }

    /// <summary>
    /// Immutable snapshot of the two lookups; both getters return null on a miss.
    /// </summary>
    internal class LegacyTimelineDatabaseCache
    {
        private readonly ReadOnlyDictionary<string, string> _legacyTimelineIdByTimelinePublishKey;
        private readonly ReadOnlyDictionary<string, LegacyTimelineDto> _timelineByLegacyTimelineId;

        public LegacyTimelineDto GetTimeline(string legacyTimelineId) => _timelineByLegacyTimelineId.GetValueOrDefault(legacyTimelineId);

        public string GetLegacyTimelineId(string timelinePublishKey) => _legacyTimelineIdByTimelinePublishKey.GetValueOrDefault(timelinePublishKey);

        public LegacyTimelineDatabaseCache(ReadOnlyDictionary<string, string> legacyTimelineIdByTimelinePublishKey, ReadOnlyDictionary<string, LegacyTimelineDto> timelineByLegacyTimelineId)
        {
            _legacyTimelineIdByTimelinePublishKey = legacyTimelineIdByTimelinePublishKey;
            _timelineByLegacyTimelineId = timelineByLegacyTimelineId;
        }
    }

    public class LegacyTimelineDto
    {
        public string LegacyTimelineId { get; private set; }

        /// <summary>
        /// Base timeline key.
        /// </summary>
        public string TimelineKey { get; private set; }

        /// <summary>
        /// Paired with TimelineKey when checking whether the base timeline still exists under the
        /// same publish key.
        /// </summary>
        public string PublishKey { get; private set; }

        public LegacyTimelineDto(string legacyTimelineId, string timelineKey, string publishKey)
        {
            LegacyTimelineId = legacyTimelineId;
            TimelineKey = timelineKey;
            PublishKey = publishKey;
        }
    }
}
