namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;

/// <summary>A device and the timelines on it that the day view shows.</summary>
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
