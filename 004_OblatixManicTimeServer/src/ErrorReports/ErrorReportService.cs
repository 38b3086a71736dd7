/*
 * Turns a JavaScript error reported by a client into an XML error report ready to post to the
 * public error report service. Save writes the details to the application log, then builds the
 * request description; this class does not send it. The report is created by the shared factory
 * with a server version tag and serialized with DataContractSerializer.
 */
using System.Text;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ErrorReports;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.PublicServer;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.ErrorReports
{
    public class ErrorReportService : IErrorReportService
    {
        private readonly GlobalAppSettings _globalAppSettings;

        public ErrorReportService(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public SendErrorReportDetails Save(string emailAddress, string comment, string errorDetails)
        {
            ApplicationLog.WriteError($"Javascript error: {errorDetails}");

            return CreateErrorReportDetails(emailAddress, comment, errorDetails);
        }

        private SendErrorReportDetails CreateErrorReportDetails(string emailAddress, string comment, string errorDetails)
        {
            // Targets the save endpoint under the error report service URL, with an XML content
            // type to match the DataContractSerializer output.
            return new SendErrorReportDetails
            {
                Url = ServiceUrls.ErrorReportService + "/save",
                ContentType = MediaTypes.ApplicationXml,
                Content = CreateErrorContent(emailAddress, comment, errorDetails),
            };
        }

        private string CreateErrorContent(string emailAddress, string comment, string errorDetails)
        {
            // Prefixes S to the application version string, so 1.2.3 becomes S1.2.3.
            string applicationVersion = "S" + SystemInfo.Current.ApplicationVersionString;
            ErrorReport report = SharedErrorReportFactory.Create(applicationVersion, null, CreateError(errorDetails), null, emailAddress, comment);
            return Serialize(report);
        }

        private string Serialize(ErrorReport report)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(ErrorReport));
                serializer.WriteObject(stream, report);
                // Returns the serialized XML as a string by decoding the stream bytes as UTF-8.
                return new UTF8Encoding(false).GetString(stream.ToArray());
            }
        }

        private Error CreateError(string errorMessage)
        {
            // The raw details become the message of an error typed Javascript.
            return new Error
            {
                ErrorType = "Javascript",
                Message = errorMessage
            };
        }
    }
}
