namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

/// <summary>The active time of a report group: its days with active time.</summary>
public class GetActiveTimeGroup
{
	public string GroupId { get; init; }

	public string GroupName { get; init; }

	/// <summary>The average of the days' <see cref="GetActiveTimeDay.ActiveAverageStartTime"/>; null without active days.</summary>
	public TimeSpan? ActiveAverageStartTime { get; init; }

	public TimeSpan? ActiveAverageEndTime { get; init; }

	public GetActiveTimeDay[] ActiveDays { get; init; }

	/// <summary>The local start of the group's first active time ever (in or out of the range); null when it was never active.</summary>
	public DateTime? FirstActivityTime { get; init; }
}

/// <summary>A day with active time of a group.</summary>
public class GetActiveTimeDay
{
	public Date Day { get; init; }

	/// <summary>The average over the group's users of their first active time of the day, from the day's midnight.</summary>
	public TimeSpan ActiveAverageStartTime { get; init; }

	/// <summary>The average over the group's users of their last active time of the day, from the day's midnight.</summary>
	public TimeSpan ActiveAverageEndTime { get; init; }

	/// <summary>The active time of the group's users in the day (a user's overlapping activities count once).</summary>
	public TimeSpan ActiveTotalTime { get; init; }

	/// <summary>The away (inactive) time of the group's users between their first and last active time of the day.</summary>
	public TimeSpan AwayTotalTime { get; init; }

	/// <summary>The away times (interruptions) that <see cref="AwayTotalTime"/> sums.</summary>
	public int AwayCount { get; init; }

	/// <summary>The users of the group that were active on the day.</summary>
	public int[] UserIds { get; init; }
}

/// <summary>
/// The days from <see cref="From"/> to <see cref="To"/>, each starting <see cref="DayStartShift"/> hours after its midnight;
/// only the days of <see cref="DaysOfWeek"/> and the hours of <see cref="HoursOfDay"/> when they are given.
/// </summary>
public sealed record GetActiveTimeQuery(Date From, Date To, int DayStartShift, DayOfWeek[] DaysOfWeek, int[] HoursOfDay, GetActiveTimeQueryGroup[] Groups);

/// <summary>A group of the query: the reports of its users' active-time timelines.</summary>
public sealed record GetActiveTimeQueryGroup(string GroupId, string GroupName, (int ReportId, int UserId)[] Reports);
