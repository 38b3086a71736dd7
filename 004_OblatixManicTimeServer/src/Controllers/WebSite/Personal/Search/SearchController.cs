/*
 * Serves the signed-in user's personal search screen over HTTP: searching activities, listing
 * timeline types and devices, exporting, deleting and tagging all matches. Each action builds a
 * SearchQuery from the request parameters and the user id held by the per-request RequestStore,
 * then hands it to SearchService. The controller keeps no state beyond these two injected
 * dependencies. Export writes a file into the temporary folder first and then streams that same
 * file back.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Search;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Tagging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Search
{
    [Authorize]
    [Route("ui-api/personal/search")]
    public class SearchController : Controller
    {
        private readonly RequestStore _requestStore;
        private readonly SearchService _searchService;


        /// <summary>
        /// Both dependencies come from dependency injection; the user id is read from RequestStore
        /// at call time, not here.
        /// </summary>
        public SearchController(RequestStore requestStore, SearchService searchService)
        {
            _requestStore = requestStore;
            _searchService = searchService;
        }

        [HttpGet, Route("get")]
        public async Task<SearchResultDto> Get(
            string timelineType, string device, string filter, DateTime from, DateTime to, DateTime? maxEndTime, bool waitForReport, int? maxCount = 100, CancellationToken cancellationToken = default)
        {
            // Without maxEndTime the upper bound moves one day forward, so a "to" at midnight
            // includes that whole day; with maxEndTime, "to" is used exactly as given.
            var result = await _searchService.SearchAsync(
                new SearchQuery(
                    _requestStore.User.UserId,
                    device,
                    timelineType,
                    from,
                    !maxEndTime.HasValue ? to.AddDays(1) : to,
                    maxEndTime,
                    filter,
                    maxCount),
                waitForReport,
                cancellationToken).ConfigureAwait(false);

            // Each activity is mapped through SearchActivityDto.Create, and the service's
            // NextSearchQuery is passed back to the client unchanged.
            return new SearchResultDto(
                result.Activities.Select(SearchActivityDto.Create).ToArray(),
                result.NextSearchQuery);
        }

        [HttpGet, Route("timelineTypesAndDevices")]
        public async Task<SearchInitDto> GetTypesAndDevices(CancellationToken cancellationToken)
        {
            // Returns the available timeline types and environments for this user in a single
            // call.
            var (types, environments) = await _searchService.GetSearchParametersAsync(_requestStore.User.UserId, cancellationToken).ConfigureAwait(false);
            return new SearchInitDto(
                types,
                environments,
                environments.Any(a => a.Name == "Server"));
        }

        [HttpPost, Route("export")]
        public async Task<dynamic> ExportToExcel(
            string timelineType,
            string device,
            string filter,
            DateTime from,
            DateTime to,
            string fileName,
            string exportType,
            CancellationToken cancellationToken)
        {
            Enum.TryParse(exportType, true, out ExportType type);
            // The export is written to and read from the temporary folder, under the name's last part.
            fileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(fileName));
            // The query widens "to" by one day like the search action, passes no maxEndTime and no
            // max count, and the export format is chosen by the parsed ExportType.
            await _searchService.ExportAsync(new SearchQuery(_requestStore.User.UserId,
                device,
                timelineType,
                from,
                to.AddDays(1), null, filter), type, fileName, cancellationToken).ConfigureAwait(false);
            // The file is opened only after ExportAsync has completed, so the response streams the
            // finished export as a binary download.
            return File(System.IO.File.Open(fileName, FileMode.Open), "application/octet-stream");
        }

        [HttpPost, Route("deleteAll")]
        public async Task<IActionResult> DeleteAll(string timelineType, string device, string filter, DateTime from, DateTime to, CancellationToken cancellationToken)
        {
            // The same one-day widening of "to" applies here; the value 1000 is passed to the
            // service as is.
            await _searchService.DeleteAllAsync(new SearchQuery(_requestStore.User.UserId,
                device,
                timelineType,
                from,
                to.AddDays(1), null, filter), 1000, cancellationToken).ConfigureAwait(false);

            return Ok();
        }


        [HttpPost, Route("tagAllAs")]
        public async Task<IActionResult> TagAllAs(
            string timelineType,
            string device,
            string filter,
            DateTime from,
            DateTime to,
            int? activityId,
            string tagCombination,
            string notes,
            bool isBillable,
            string tagMode,
            CancellationToken cancellationToken)
        {
            // An unrecognised tag mode, compared case-insensitively, returns 400 before anything
            // is tagged.
            if (!Enum.TryParse(tagMode, true, out TagMode type))
            {
                return BadRequest();
            }

            // activityId may be null; it is forwarded together with notes, tags and the billable
            // flag to tag every match of the query.
            await _searchService.TagAllAs(new SearchQuery(_requestStore.User.UserId,
                device,
                timelineType,
                from,
                to.AddDays(1), null, filter), activityId, notes, tagCombination, isBillable, type, cancellationToken).ConfigureAwait(false);

            return Ok();
        }
    }
}
