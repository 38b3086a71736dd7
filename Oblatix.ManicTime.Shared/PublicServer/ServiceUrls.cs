/*
 * Holds a process-wide, settable address for the error report service; null until assigned.
 */
namespace Oblatix.ManicTime.Shared.PublicServer;

public static class ServiceUrls
{
	public static string ErrorReportService { get; set; }
}
