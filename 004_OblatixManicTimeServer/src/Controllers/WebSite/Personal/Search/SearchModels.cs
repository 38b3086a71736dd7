/*
 * Records for activity search: a query naming user, environment, timeline type, time bounds, text
 * filter and optional cap, and a result that pairs matched activities with a follow-up query. The
 * file also holds the timeline types and environments offered for searching, and flat activity
 * records built from report activities.
 */
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Search;

public sealed record SearchQuery(int UserId, string EnvironmentId, string TimelineType, DateTime FromTime, DateTime? ToTime, DateTime? MaxEndTime, string Filter,
    int? MaxCount = null);

public sealed record SearchResult(ActivityReportActivity[] Activities, SearchQuery NextSearchQuery);

public sealed record SearchParameters(string[] TimelineTypes, SearchEnvironment[] Environments);

public sealed record SearchEnvironment(string EnvironmentId, string Name);

public sealed record SearchInitDto(string[] TimelineTypes, SearchEnvironment[] Devices, bool HasServerDevice);

public sealed record SearchResultDto(SearchActivityDto[] Activities, SearchQuery NextSearchQuery);

public sealed record SearchActivityDto(int ActivityId, string Name, DateTimeOffset StartTime, DateTimeOffset EndTime, string Notes)
{
    /// <summary>
    /// Copies id, name, start, end and notes one-to-one from the report activity.
    /// </summary>
    public static SearchActivityDto Create(ActivityReportActivity activity) =>
        new(activity.ActivityId, activity.Name, activity.StartTime, activity.EndTime, activity.Notes);
}
