/*
 * Caches arrays of approved tags, keyed by the hash of a tag-combination list. Entries age out
 * after a configured number of seconds.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Tags.Validation;
using System;

namespace Oblatix.ManicTime.Server.ServerTagging.Validation
{
    public class ApprovedTagsCache
    {
        private readonly LruCache<string, ApprovedTag[]> _approvedTagsCache;
        private readonly object _syncRoot = new object();

        public ApprovedTagsCache(IGlobalAppSettingsSnapshot snapshot)
        {
            // Reads the setting once at construction and treats it as seconds, so a value of 300
            // gives five minutes.
            var lruCacheMaxAge = TimeSpan.FromSeconds(snapshot.Get<int>("tagging.approvedTagsCache.maxAge"));
            _approvedTagsCache = new LruCache<string, ApprovedTag[]>(maxAge: lruCacheMaxAge);
        }

        public ApprovedTag[] GetOrCreate((string Hash, string[] TagCombs) tagCombinationsWithHash, Func<string[], ApprovedTag[]> createValue)
        {
            ApprovedTag[] tags;
            var key = tagCombinationsWithHash.Hash;
            lock (_syncRoot)
            {
                if (_approvedTagsCache.TryGetValue(key, out tags))
                {
                    return tags;
                }

                // The factory runs inside the lock, so concurrent callers wait until it finishes
                // and never build a value at the same time.
                tags = createValue(tagCombinationsWithHash.TagCombs);
                _approvedTagsCache.Add(key, tags);
            }

            return tags;
        }
    }
}
