namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>What the client does when it is closed; the client's own numbers, none of which the server names.</summary>
public enum TrackOnClose
{
}

/// <summary>What the client does with its database when it is closed; the client's own numbers.</summary>
public enum LockOnClose
{
}

public class TrackingListsDto
{
	public bool? IncludeChildProcesses { get; set; }
	public string[] ProcessWhitelist { get; set; }
	public string[] ProcessBlacklist { get; set; }
	public string[] WebsiteWhitelist { get; set; }
	public string[] WebsiteBlacklist { get; set; }
}

/// <summary>The times of each day of the week (Sunday is 0) that the client tracks.</summary>
public class TrackingScheduleDto
{
	public Day[] Days { get; set; }
}

public record Day(int DayOfWeek, TrackingEnabledDto[] TrackingEnabled);

/// <summary>From and to, as hh:mm.</summary>
public record TrackingEnabledDto(string From, string To);

/// <summary>The schedule as the older clients' settings file has it: one entry a tracked period.</summary>
public class LegacyTrackingScheduleDto
{
	public LegacyTrackingScheduleEntryDto[] Entries { get; set; }

	public static LegacyTrackingScheduleDto ToLegacyTrackingSchedule(TrackingScheduleDto schedule) =>
		schedule?.Days == null
			? null
			: new LegacyTrackingScheduleDto
			{
				Entries = schedule.Days.SelectMany(d => d.TrackingEnabled.Select(t => new LegacyTrackingScheduleEntryDto { DayOfWeek = d.DayOfWeek, From = t.From, To = t.To })).ToArray(),
			};
}

public class LegacyTrackingScheduleEntryDto
{
	public int DayOfWeek { get; set; }
	public string From { get; set; }
	public string To { get; set; }
}
