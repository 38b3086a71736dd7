/*
 * Carries one environment's id and name with its timelines, each described by its key and its
 * timeline type's name and display name.
 */
namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;

public class EnvironmentDetailsViewModel
{
    public string EnvironmentId { get; set; }
    public string DisplayName { get; set; }
    public EnvironmentTimelineViewModel[] Timelines { get; set; }
}

public class EnvironmentTimelineViewModel
{
    public string TimelineKey { get; set; }
    public string TimelineTypeName { get; set; }
    public string TimelineTypeDisplayName { get; set; }
}
