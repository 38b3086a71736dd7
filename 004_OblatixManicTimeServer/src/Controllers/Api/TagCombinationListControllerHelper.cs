/*
 * Reads and replaces tag combination lists for the API. The getter fetches either every list or
 * only the current user's, quotes the service's version string as an HTTP ETag, always sends it,
 * and answers 304 when If-None-Match equals it. The setter refuses anonymous, null or
 * non-Service-source requests and invalid tag names. Otherwise it saves a map from user arrays to
 * combinations and returns the current user's view of the stored document.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.TagCombinationLists;
using Oblatix.ManicTime.Shared.Tags;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Controllers.Api
{
    public class TagCombinationListControllerHelper
    {
        private readonly IAuthorizer _authorizer;
        private readonly TagCombinationListService _tagCombinationListService;
        private readonly IUris _uris;

        public TagCombinationListControllerHelper(
            TagCombinationListService tagCombinationListService,
            IAuthorizer authorizer,
            IUris uris)
        {
            _tagCombinationListService = tagCombinationListService;
            _authorizer = authorizer;
            _uris = uris;
        }

        public async Task<IActionResult> GetTagCombinationListAsync(bool? getAll,
            HttpContext httpContext,
            CancellationToken cancellationToken)
        {
            // Only the full list requires the EditTagCombinationLists permission; the current
            // user's own list is read without this check.
            if (getAll == true)
            {
                await _authorizer.AssertAuthorizationAsync(Operation.EditTagCombinationLists, cancellationToken);
            }

            var (eTag, tagCombinations) = getAll == true
                ? await _tagCombinationListService.GetAllTagCombinationsAsync(cancellationToken)
                : await _tagCombinationListService.GetCurrentUserTagCombinationsAsync(cancellationToken);
            var predefinedTagCombinationsETag = CreateETag(eTag);

            var clientIfNoneMatchHeaderValue = httpContext.Request.Headers[HeaderNames.IfNoneMatch];

            // The ETag is added before the match test so it accompanies both the 304 and the full
            // response.
            httpContext.Response.Headers.Add(HeaderNames.ETag, predefinedTagCombinationsETag);

            // The raw header is compared as a whole with the quoted tag. If the service returns
            // abc, only a header of exactly "abc" yields 304; a header with several values or
            // W/"abc" gets the full body.
            if (clientIfNoneMatchHeaderValue == predefinedTagCombinationsETag)
            {
                return new StatusCodeResult(304);
            }

            return new ObjectResult(V3TagCombinationListResource.Create(_uris, tagCombinations));
        }

        public async Task<IActionResult> SetTagCombinationListAsync(V3TagCombinationListResource tagCombinationList)
        {
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            {
                // Anonymous callers get status 200 with a message, so the client sees success even
                // though nothing is saved.
                return new ObjectResult("Anonymous user. Modify not allowed.") { StatusCode = 200 };
            }

            // An empty user array holds the combinations for everyone. Array keys compare by
            // reference, so entries listing the same users stay separate.
            var tagCombinations = new Dictionary<string[], string[]>();

            if (tagCombinationList == null)
            {
                return new ObjectResult("Invalid tag combination list.") { StatusCode = 400 };
            }

            if (tagCombinationList.TagCombinations != null)
            {
                tagCombinations.Add(new string[0], tagCombinationList.TagCombinations);
            }

            if (tagCombinationList.UserTagCombinationLists != null)
            {
                foreach (var userCombination in tagCombinationList.UserTagCombinationLists)
                {
                    tagCombinations.Add(userCombination.Users, userCombination.TagCombinations);
                }
            }

            var sourceSettings = await _tagCombinationListService.GetSourceSettingsAsync(CancellationToken.None);

            // Uploads are accepted only when the list source is Service; the map is built first
            // but not saved otherwise.
            if (sourceSettings.SourceType != TagCombinationListSourceType.Service)
            {
                return new ObjectResult("Tag combination source type is not set to \'Service\'. ")
                    { StatusCode = 400 };
            }

            TagCombinationListDocument storedList;
            try
            {
                storedList = await _tagCombinationListService.SaveAsync(tagCombinations, CancellationToken.None);
            }
            catch (InvalidTagNameException exception)
            {
                return new ObjectResult("Cannot store tag combination list. " + exception.Message)
                    { StatusCode = 400 };
            }

            // Item2 holds the combinations filtered for the current user from the document just
            // saved, so the response reflects what was stored.
            var tagCombinationsForCurrentUser =
                (await _tagCombinationListService.GetCurrentUserTagCombinationsAsync(storedList, CancellationToken.None))
                    .Item2;

            return new ObjectResult(V3TagCombinationListResource.Create(_uris, tagCombinationsForCurrentUser));
        }

        private static string CreateETag(string eTag)
        {
            // Wraps the value in the double quotes HTTP uses for entity tags; for example, 42
            // becomes "42".
            return "\"" + eTag + "\"";
        }
    }
}
