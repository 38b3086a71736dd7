/*
 * Caches each user's computed tag combination list in two LRU caches: one maps a user id to the
 * inputs the list was built from plus the list's hash, the other maps that hash to the list
 * itself. Users whose lists come out identical therefore share a single cached array.
 * GetOrCacheValue works under one lock and calls the supplied factory only when the user entry is
 * missing or stale, or when its list has been evicted. Both maximum ages are read in seconds from
 * global app settings.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.TagCombinationLists
{
    public class TagCombinationListCache
    {
        /// <summary>
        /// Record equality compares all four fields by value. teamTimestamps is the team timestamps
        /// joined with ';' in the order given, so a change to any team, or a reordering of the
        /// teams, makes the key differ.
        /// </summary>
        private record UserCacheKey(string tagCombinationListTimestamp, string username, int userId, string teamTimestamps);

        private readonly object _syncRoot = new object();
        private readonly LruCache<int, (UserCacheKey Key, string TagCombinationHash)> _tagCombinationHashByUser;
        private readonly LruCache<string, string[]> _tagCombinationByHash;

        public static (string Hash, string[] TagCombinations) TagCombinationsWithHash(string[] tagCombinations)
        {
            return (CalculateHash(tagCombinations), tagCombinations);
        }

        /// <summary>
        /// Result for an empty list: the hash of the empty joined string.
        /// </summary>
        public static readonly (string Hash, string[] TagCombinations) DefaultTagCombinationsWithHash
            = TagCombinationsWithHash(new string[0]);

        public TagCombinationListCache(IGlobalAppSettingsSnapshot snapshot)
        {
            _tagCombinationHashByUser = new LruCache<int, (UserCacheKey Key, string TagCombinationHash)>(
                maxAge: TimeSpan.FromSeconds(snapshot.Get<int>("tagCombinations.tagCombinationListUserCache.maxAge")));
            _tagCombinationByHash = new LruCache<string, string[]>(
                maxAge: TimeSpan.FromSeconds(snapshot.Get<int>("tagCombinations.tagCombinationListCache.maxAge")));
        }

        public (string TagCombinationHash, string[] TagCombinations) GetOrCacheValue(RandomSequence tagCombinationListTimestamp, string[] tagCombinations, string username, int userId, Team[] userTeams, Func<string[], string, Team[], string[]> createValue)
        {
            lock (_syncRoot)
            {
                var userCacheKey = new UserCacheKey(
                    tagCombinationListTimestamp.Format(),
                    username,
                    userId,
                    string.Join(";", userTeams.Select(a => a.Timestamp)));

                // The conditions run in order: a missing user entry, then a changed key, then an
                // evicted list under an otherwise valid hash each lead to a rebuild.
                if (!_tagCombinationHashByUser.TryGetValue(userId, out var cacheValue)
                    || cacheValue.Key != userCacheKey
                    || !_tagCombinationByHash.TryGetValue(cacheValue.TagCombinationHash, out var userTagCombinationList))
                {
                    userTagCombinationList = createValue(tagCombinations, username, userTeams);
                    cacheValue = (userCacheKey, CalculateHash(userTagCombinationList));
                    // Both caches are written together so the hash stored for the user resolves to
                    // this list on the next call.
                    _tagCombinationHashByUser[userId] = cacheValue;
                    _tagCombinationByHash[cacheValue.TagCombinationHash] = userTagCombinationList;
                }

                return (cacheValue.TagCombinationHash, userTagCombinationList);
            }
        }

        /// <summary>
        /// Elements are joined with "\n" before hashing, so ["a","b"] hashes the text "a\nb"; the
        /// same elements in a different order give a different hash.
        /// </summary>
        private static string CalculateHash(params string[] tagCombinationList)
        {
            return HashHelper.GetHashAsBase64String(string.Join("\n", tagCombinationList));
        }
    }
}
