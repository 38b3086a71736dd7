/*
 * Exposes the configured authentication type as plain text content at a route that carries no
 * Authorize attribute.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
    [Route("ui-api/public")]
    // ReSharper disable once ClassNeverInstantiated.Global
    public class PublicController : Controller
    {
        private readonly string _authenticationType;

        public PublicController(GlobalAppSettings globalAppSettings)
        {
            // The value is read from a settings snapshot once per controller instance, not on each
            // call to the action.
            _authenticationType = globalAppSettings.GetSnapshot().AuthenticationType();
        }

        [HttpGet]
        [Route("authenticationType")]
        public IActionResult AuthenticationType()
        {
            return Content(_authenticationType);
        }
    }
}
