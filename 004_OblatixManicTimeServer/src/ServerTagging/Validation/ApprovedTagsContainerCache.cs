/*
 * Caches built approved-tag containers, keyed by the hash of a tag-combination list, and ages
 * entries out after a configured number of seconds. Only the hash from the tuple is used here; the
 * tag combinations are not.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Tags.Validation;
using System;

namespace Oblatix.ManicTime.Server.ServerTagging.Validation
{
    public class ApprovedTagsContainerCache
    {
        private readonly LruCache<string, ApprovedTagsContainer> _tagCombinationCache;
        private readonly object _syncRoot = new object();

        public ApprovedTagsContainerCache(IGlobalAppSettingsSnapshot snapshot)
        {
            // The max age is read once at construction, in seconds.
            var lruCacheMaxAge = TimeSpan.FromSeconds(snapshot.Get<int>("tagging.approvedTagsContainerCache.maxAge"));
            _tagCombinationCache = new LruCache<string, ApprovedTagsContainer>(maxAge: lruCacheMaxAge);
        }

        public ApprovedTagsContainer GetOrCreate((string Hash, string[] TagCombs) tagCombinationsWithHash, Func<ApprovedTagsContainer> createContainer)
        {
            ApprovedTagsContainer container;
            var key = tagCombinationsWithHash.Hash;
            lock (_syncRoot)
            {
                if (_tagCombinationCache.TryGetValue(key, out container))
                {
                    return container;
                }

                // Creation runs under the lock, so a miss on one key blocks lookups of every key
                // until the container is built.
                container = createContainer();
                _tagCombinationCache.Add(key, container);
            }

            return container;
        }
    }
}
