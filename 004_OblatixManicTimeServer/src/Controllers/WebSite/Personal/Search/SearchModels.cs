using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Search;

/// <summary>
/// The user's activities of a timeline type (on one device, or all) that end after <see cref="FromTime"/> and at or before <see cref="ToTime"/>
/// (local times), whose names hold the filter; at most <see cref="MaxCount"/> of them, more when the last ones end at the same time.
/// A next query (<see cref="SearchResult.NextSearchQuery"/>) ends, and gives <see cref="MaxEndTime"/>, where the last one stopped.
/// </summary>
public sealed record SearchQuery(int UserId, string EnvironmentId, string TimelineType, DateTime FromTime, DateTime? ToTime, DateTime? MaxEndTime, string Filter,
    int? MaxCount = null);

/// <summary>The activities found, latest end first, and the query for the rest (null when there is none).</summary>
public sealed record SearchResult(ActivityReportActivity[] Activities, SearchQuery NextSearchQuery);

/// <summary>The timeline types and devices that the user's timelines have.</summary>
public sealed record SearchParameters(string[] TimelineTypes, SearchEnvironment[] Environments);

/// <summary>A device: the server's own is named "Server".</summary>
public sealed record SearchEnvironment(string EnvironmentId, string Name);

public sealed record SearchInitDto(string[] TimelineTypes, SearchEnvironment[] Devices, bool HasServerDevice);

public sealed record SearchResultDto(SearchActivityDto[] Activities, SearchQuery NextSearchQuery);

public sealed record SearchActivityDto(int ActivityId, string Name, DateTimeOffset StartTime, DateTimeOffset EndTime, string Notes)
{
    public static SearchActivityDto Create(ActivityReportActivity activity) =>
        new(activity.ActivityId, activity.Name, activity.StartTime, activity.EndTime, activity.Notes);
}
