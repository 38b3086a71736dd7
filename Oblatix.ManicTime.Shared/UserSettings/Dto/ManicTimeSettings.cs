/*
 * Shape of the application settings document: data directory, tray icon, password and license
 * values, publish interval, upgrade check, user settings and a list of servers. Nullable flags and
 * numbers let an absent setting be told apart from false or zero. The tracking schedule is held in
 * the flattened legacy form that LegacyTrackingScheduleDto.ToLegacyTrackingSchedule produces.
 */
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class ManicTimeSettings
{
	public ManicTimeSettingsDataDirectory DataDirectory { get; set; }
	public ManicTimeSettingsTrayIcon TrayIcon { get; set; }
	public ManicTimeSettingsValue Password { get; set; }
	public ManicTimeSettingsTimelinePublisher TimelinePublisher { get; set; }
	public UserSettingsDto UserSettings { get; set; }
	public ManicTimeSettingsValue License { get; set; }
	public ManicTimeSettingsUpgrade Upgrade { get; set; }
	/// <summary>
	/// Each server entry carries its own credentials, a screenshot publishing flag, tags and the
	/// timelines to publish to it.
	/// </summary>
	public ManicTimeSettingsServer[] Servers { get; set; }
}

public class ManicTimeSettingsDataDirectory
{
	public string Path { get; set; }
}

public class ManicTimeSettingsTrayIcon
{
	public bool Show { get; set; }
}

/// <summary>
/// Wrapping the string lets a null wrapper mean the setting is absent, separate from a present
/// setting whose Value is null.
/// </summary>
public class ManicTimeSettingsValue
{
	public string Value { get; set; }
}

public class ManicTimeSettingsTimelinePublisher
{
	public int? PublishInterval { get; set; }
}

public class ManicTimeSettingsUpgrade
{
	public bool? Check { get; set; }
}

public class ManicTimeSettingsServer
{
	public string Url { get; set; }
	public string Username { get; set; }
	public string Password { get; set; }
	public bool PublishScreenshots { get; set; }
	public ManicTimeSettingsServerPublishedTimeline[] PublishedTimelines { get; set; }
	public string Tags { get; set; }
}

public class ManicTimeSettingsServerPublishedTimeline
{
	public string TimelineType { get; set; }
	/// <summary>
	/// Identifies a published timeline by type and home, both as plain strings.
	/// </summary>
	public string TimelineHome { get; set; }
}

public class UserSettingsDto
{
	public bool? AllowEdit { get; set; }
	public bool? AllowOffTheRecord { get; set; }
	public int? AwayWhenInactiveFor { get; set; }
	public bool? ComingFromAwayNotification { get; set; }
	public bool? EnableScreenshots { get; set; }
	public bool? TrackPrivateBrowsing { get; set; }
	public TrackingListsDto TrackingLists { get; set; }
	/// <summary>
	/// Uses the legacy flattened entries rather than TrackingScheduleDto's per-day form.
	/// </summary>
	public LegacyTrackingScheduleDto TrackingSchedule { get; set; }
}
