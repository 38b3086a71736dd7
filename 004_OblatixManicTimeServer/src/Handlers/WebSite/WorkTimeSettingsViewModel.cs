/*
 * Read-only shapes for the work-time settings page: users, general settings, active-time source
 * and tag filter, and per-owner custom work-time overrides. Each nested type copies its values
 * from a server-side object in its constructor and exposes only getters.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.General;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Users;

using System;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

public class WorkTimeSettingsViewModel
{
    public WorkTimeUser[]? Users { get; set; }
    public GeneralSettings? Settings { get; set; }
    public WorkTimeActiveTimeSettings? ActiveTimeSettings { get; set; }
    public WorkTimeCustomWorkTimeSettings[]? CustomWorkTimeSettings { get; set; }
}
public class WorkTimeUser
{
    public string UserId { get; }
    public string Name { get; }
    public string Username { get; }

    /// <summary>
    /// The user id is turned into a string, while the name and username are copied as they are.
    /// </summary>
    public WorkTimeUser(ServerUser user)
    {
        UserId = user.UserId.ToString();
        Username = user.Username;
        Name = user.Name;
    }
}
public class WorkTimeActiveTimeSettings
{
    public ActiveTimeSource ActiveTimeSource { get; }
    public ActiveTagsType ActiveTagsType { get; }
    public string[] ActiveTagsList { get; }

    public WorkTimeActiveTimeSettings(ServerActiveTimeSettings settings)
    {
        ActiveTimeSource = settings.Source;
        ActiveTagsType = settings.Type;
        ActiveTagsList = settings.Tags;
    }
}
#nullable enable
public class WorkTimeCustomWorkTimeSettings
{
    public int OwnerId { get; }
    public CustomWorkTimeSettingsOwnerType OwnerType { get; }
    public CustomWorkTimeSettingsType ExpectedUserWorkHoursType { get; }
    public double? ExpectedUserWorkHours { get; }
    public CustomWorkTimeSettingsType RequiredPresenceType { get; }
    public TimeSpan? RequiredPresenceFrom { get; }
    public TimeSpan? RequiredPresenceTo { get; }
    public int? RequiredPresenceFromInSeconds { get; }
    public int? RequiredPresenceToInSeconds { get; }
    public int? ExpectedUserWorkHoursInSeconds { get; }

    /// <summary>
    /// dayStartShift feeds only the two presence-time conversions into seconds.
    /// </summary>
    public WorkTimeCustomWorkTimeSettings(CustomWorkTimeSettings settings, int dayStartShift)
    {
        OwnerId = settings.OwnerId;

        // Gives three states: Empty when no ExpectedWorkHours object exists, otherwise Enabled or
        // Disabled by its flag. The hours are still copied when the setting is disabled.
        ExpectedUserWorkHoursType = settings.ExpectedWorkHours == null
            ? CustomWorkTimeSettingsType.Empty
            : settings.ExpectedWorkHours.Enabled ? CustomWorkTimeSettingsType.Enabled : CustomWorkTimeSettingsType.Disabled;

        ExpectedUserWorkHours = settings.ExpectedWorkHours?.Hours;

        RequiredPresenceType = settings.RequiredPresence == null
            ? CustomWorkTimeSettingsType.Empty
            : settings.RequiredPresence.Enabled ? CustomWorkTimeSettingsType.Enabled : CustomWorkTimeSettingsType.Disabled;

        RequiredPresenceFrom = settings.RequiredPresence?.StartTimeOfDay;

        RequiredPresenceTo = settings.RequiredPresence?.EndTimeOfDay;

        // Each bound is passed through its own extension method together with dayStartShift; a
        // missing time stays null.
        RequiredPresenceFromInSeconds = RequiredPresenceFrom?.StartTimeSpanToSecondsWithDayStartShift(dayStartShift);
        RequiredPresenceToInSeconds = RequiredPresenceTo?.EndTimeSpanToSecondsWithDayStartShift(dayStartShift);

        // Hours become whole seconds through Convert.ToInt32, which rounds to the nearest integer.
        // For example, 7.5 h gives 27000 s, and 1.0001 h gives 3600.36, stored as 3600.
        ExpectedUserWorkHoursInSeconds = ExpectedUserWorkHours != null ? Convert.ToInt32(TimeSpan.FromHours((double)ExpectedUserWorkHours).TotalSeconds) : null;
    }
}
#nullable disable
