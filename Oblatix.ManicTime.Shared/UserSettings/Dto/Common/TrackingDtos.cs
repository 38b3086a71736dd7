/*
 * Data shapes for tracking settings: process and website allow and block lists, a per-day schedule
 * of enabled time ranges, and the flattened legacy form of that schedule.
 */
namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

public enum TrackOnClose
{
}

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

public class TrackingScheduleDto
{
	public Day[] Days { get; set; }
}

public record Day(int DayOfWeek, TrackingEnabledDto[] TrackingEnabled);

public record TrackingEnabledDto(string From, string To);

public class LegacyTrackingScheduleDto
{
	public LegacyTrackingScheduleEntryDto[] Entries { get; set; }

	/// <summary>
	/// Flattens each day's ranges into one entry per range, copying the day number; a day 1 with
	/// ranges 08:00–12:00 and 13:00–17:00 gives two entries, both with DayOfWeek 1. A null schedule
	/// or null Days gives null, and every day's TrackingEnabled must be non-null.
	/// </summary>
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
