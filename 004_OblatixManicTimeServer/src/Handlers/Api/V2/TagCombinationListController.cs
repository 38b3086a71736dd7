/*
 * Exposes the tag combination list on the version 2 route by passing both verbs to
 * TagCombinationListControllerHelper. GET forwards the optional getAll flag and the current
 * HttpContext unchanged. POST first converts the version 2 resource to the V3 form, using the URI
 * provider, because the helper takes V3 input.
 */
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Handlers.Api.V2
{
    [Route("api/tagCombinationList")]
    [AuthorizeAttribute]
    public class TagCombinationListController : Controller
    {
        private readonly TagCombinationListControllerHelper _combinationListControllerHelper;
        private readonly IUris _uris;

        public TagCombinationListController(TagCombinationListControllerHelper combinationListControllerHelper, IUris uris)
        {
            _combinationListControllerHelper = combinationListControllerHelper;
            _uris = uris;
        }

        [HttpGet]
        [ApiVersion(MajorVersions.Version2)]
        public async Task<IActionResult> Get(bool? getAll, CancellationToken cancellationToken)
        {
            // The helper builds the whole IActionResult, so the status codes come from it and not
            // from this controller.
            return await _combinationListControllerHelper.GetTagCombinationListAsync(getAll, HttpContext, cancellationToken);
        }

        [HttpPost]
        [ApiVersion(MajorVersions.Version2)]
        public async Task<IActionResult> Post([FromBody] TagCombinationListResource tagCombinationList)
        {
            return await _combinationListControllerHelper.SetTagCombinationListAsync(V3TagCombinationListResource.CreateV3TagCombinationListResource(tagCombinationList, _uris));
        }
    }
}
