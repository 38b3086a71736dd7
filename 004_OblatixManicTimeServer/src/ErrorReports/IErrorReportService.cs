namespace Oblatix.ManicTime.Server.ErrorReports
{
    public interface IErrorReportService
    {
        /// <summary>Logs the web application's error; what to send to the error-report service (null: nothing).</summary>
        SendErrorReportDetails Save(string emailAddress, string comment, string errorDetails);
    }
}
