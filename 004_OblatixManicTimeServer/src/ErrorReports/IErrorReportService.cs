/*
 * Saves an error report with an email address, a comment and the error details.
 */
namespace Oblatix.ManicTime.Server.ErrorReports
{
    public interface IErrorReportService
    {
        SendErrorReportDetails Save(string emailAddress, string comment, string errorDetails);
    }
}
