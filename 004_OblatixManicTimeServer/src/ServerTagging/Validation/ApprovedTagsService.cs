/*
 * Turns a hashed list of tag combinations into approved tags and into an approved-tags container,
 * memoising both in two caches keyed by the same hash. The container factory calls
 * GetApprovedTags, so a container miss can also fill the tag cache, while a container hit skips
 * the tag cache entirely. The current-user entry point first fetches the user's tag-combination
 * list and its hash, then follows this same path.
 */
using Oblatix.ManicTime.Server.TagCombinationLists;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tags.Validation;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.ServerTagging.Validation
{
    public class ApprovedTagsService
    {
        private readonly ApprovedTagsContainerCache _approvedTagsContainerCache;
        private readonly ApprovedTagsCache _approvedTagsCache;
        private readonly TagCombinationListService _tagCombinationListService;

        public ApprovedTagsService(ApprovedTagsContainerCache approvedTagsContainerCache, ApprovedTagsCache approvedTagsCache, TagCombinationListService tagCombinationListService)
        {
            _approvedTagsContainerCache = approvedTagsContainerCache;
            _approvedTagsCache = approvedTagsCache;
            _tagCombinationListService = tagCombinationListService;
        }

        public ApprovedTag[] GetApprovedTags((string Hash, string[] TagCombs) tagCombinationsWithHash)
        {
            return _approvedTagsCache.GetOrCreate(
                tagCombinationsWithHash,
                    tagCombs => tagCombs
                        .Select(ApprovedTag.Parse)
                        .Where(c => c != null)
                        .ToArray());
        }

        public async Task<ApprovedTagsContainer> GetApprovedTagsContainerForCurrentUserAsync(CancellationToken cancellationToken)
        {
            // These calls run in sequence because the second one needs the list returned by the
            // first.
            var currentUserTagCombList = await _tagCombinationListService.GetAsync(cancellationToken).ConfigureAwait(false);
            var tagCombsWithHash = await _tagCombinationListService.GetCurrentUserTagCombinationsAsync(currentUserTagCombList, cancellationToken).ConfigureAwait(false);
            return GetApprovedTagsContainer(tagCombsWithHash);
        }

        public ApprovedTagsContainer GetApprovedTagsContainer((string Hash, string[] TagCombs) tagCombinationsWithHash)
        {
            return _approvedTagsContainerCache.GetOrCreate(
                tagCombinationsWithHash, 
                createContainer: () =>
                {
                    var tagCombs = GetApprovedTags(tagCombinationsWithHash);
                    return ApprovedTagsContainer.Build(tagCombs, false);
                });
        }
    }
}
