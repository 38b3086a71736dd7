/*
 * Kinds of Zoom meeting, each pinned to an explicit integer value.
 */
namespace ManicTime.Server.Plugins.Zoom.DataAccess;

public enum MeetingType
{
    Instant = 1,
    Scheduled = 2,
    RecurringNoFixedTime = 3,
    RecurringFixedTime = 8
}
