namespace ManicTime.Server.Plugins.Zoom.DataAccess;

/// <summary>Zoom's meeting <c>type</c>.</summary>
public enum MeetingType
{
    Instant = 1,
    Scheduled = 2,
    RecurringNoFixedTime = 3,
    RecurringFixedTime = 8
}
