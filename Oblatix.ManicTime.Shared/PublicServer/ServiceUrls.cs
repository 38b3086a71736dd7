namespace Oblatix.ManicTime.Shared.PublicServer;

/// <summary>The vendor's services that the server calls; the start sets them from the settings <c>serviceUrls.*</c>.</summary>
public static class ServiceUrls
{
	/// <summary>Where the web application's error reports go (setting <c>serviceUrls.errorReportService</c>).</summary>
	public static string ErrorReportService { get; set; }
}
