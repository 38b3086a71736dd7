/*
 * Wraps the work-free dates string returned by the GET endpoint.
 */
namespace Oblatix.ManicTime.Server.Handlers.WebSite;

public class WorkFreeDaysViewModel
{
    public string? WorkFreeDays { get; set; }
}
