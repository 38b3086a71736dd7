/*
 * Takes an error report from an authenticated user and passes it to the report service to save.
 * When the service returns an outgoing report, that content is forwarded to the report's URL by
 * HTTP POST. Any failure while sending is logged and not rethrown, so the caller never sees a
 * sending error.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ErrorReports;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

// ReSharper disable TemplateIsNotCompileTimeConstantProblem

namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
    [Route("ui-api/errorReport")]
    public class ErrorReportController : Controller
    {
        private readonly IErrorReportService _errorReportService;

        public ErrorReportController(IErrorReportService errorReportService)
        {
            _errorReportService = errorReportService;
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        public async Task Post(string email, string comment, string errorDetails)
        {
            var sendReport = _errorReportService.Save(email, comment, errorDetails);
            // A null result means there is nothing to forward, so no request is made.
            if (sendReport == null)
            {
                return;
            }
            
            using var client = new HttpClient();

            try
            {
                var stringContent = new StringContent(sendReport.Content, Encoding.UTF8, sendReport.ContentType);
                using var response = await client.PostAsync(sendReport.Url, stringContent);
                // Turns a non-success status into an exception, so rejected reports are logged by
                // the catch below as well.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }
}
