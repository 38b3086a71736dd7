/*
 * Serves the root of the version 2 API: GET returns whatever HomeResource.Create builds from the
 * injected IUris.
 */
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Handlers.Api.V2
{
    [Route("api")]
    [AuthorizeAttribute]
    public class ApiController : Controller
    {
        private readonly IUris _uris;

        public ApiController(IUris uris)
        {
            _uris = uris;
        }

        [HttpGet]
        [ApiVersion(MajorVersions.Version2)]
        public object Get()
        {
            return HomeResource.Create(_uris);
        }
    }
}
