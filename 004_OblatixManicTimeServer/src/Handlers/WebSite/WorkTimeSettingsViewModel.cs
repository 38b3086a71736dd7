using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.General;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Users;

using System;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

public class WorkTimeSettingsViewModel
{
    public WorkTimeUser[]? Users { get; set; }
    public GeneralSettings? Settings { get; set; }
    public WortTimeActiveTimeSettings? ActiveTimeSettings { get; set; }
    public WorkTimeCustomWorkTimeSettings[]? CustomWorkTimeSettings { get; set; }
}
public class WorkTimeUser
{
    public string UserId { get; }
    public string Name { get; }
    public string Username { get; }

    public WorkTimeUser(ServerUser user)
    {
        UserId = user.UserId.ToString();
        Username = user.Username;
        Name = user.Name;
    }
}
public class WortTimeActiveTimeSettings
{
    public ActiveTimeSource ActiveTimeSource { get; }
    public ActiveTagsType ActiveTagsType { get; }
    public string[] ActiveTagsList { get; }

    public WortTimeActiveTimeSettings(ServerActiveTimeSettings settings)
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
    public CustomWorkTimeSetingsType ExpectedUserWorkHoursType { get; }
    public double? ExpectedUserWorkHours { get; }
    public CustomWorkTimeSetingsType RequiredPresenceType { get; }
    public TimeSpan? RequiredPresenceFrom { get; }
    public TimeSpan? RequiredPresenceTo { get; }
    public int? RequiredPresenceFromInSeconds { get; }
    public int? RequiredPresenceToInSeconds { get; }
    public int? ExpectedUserWorkHoursInSeconds { get; }

    public WorkTimeCustomWorkTimeSettings(CustomWorkTimeSettings settings, int dayStartShift)
    {
        OwnerId = settings.OwnerId;

        ExpectedUserWorkHoursType = settings.ExpectedWorkHours == null
            ? CustomWorkTimeSetingsType.Empty
            : settings.ExpectedWorkHours.Enabled ? CustomWorkTimeSetingsType.Enabled : CustomWorkTimeSetingsType.Disabled;

        ExpectedUserWorkHours = settings.ExpectedWorkHours?.Hours;

        RequiredPresenceType = settings.RequiredPresence == null
            ? CustomWorkTimeSetingsType.Empty
            : settings.RequiredPresence.Enabled ? CustomWorkTimeSetingsType.Enabled : CustomWorkTimeSetingsType.Disabled;

        RequiredPresenceFrom = settings.RequiredPresence?.StartTimeOfDay;

        RequiredPresenceTo = settings.RequiredPresence?.EndTimeOfDay;

        RequiredPresenceFromInSeconds = RequiredPresenceFrom?.StartTimeSpanToSecondsWithDayStartShift(dayStartShift);
        RequiredPresenceToInSeconds = RequiredPresenceTo?.EndTimeSpanToSecondsWithDayStartShift(dayStartShift);

        ExpectedUserWorkHoursInSeconds = ExpectedUserWorkHours != null ? Convert.ToInt32(TimeSpan.FromHours((double)ExpectedUserWorkHours).TotalSeconds) : null;
    }
}
#nullable disable
