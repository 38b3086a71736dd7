/*
 * Maps times of day onto a day that begins dayStartShift hours after midnight. With shift 4, a
 * start of 02:00 becomes 26:00, and an end of 04:00 becomes 28:00 while a start of 04:00 stays.
 */
using System;

namespace Oblatix.ManicTime.Server.Settings
{
    public static class TimeShiftHelper
    {
        public static TimeSpan AsShiftedStartTime(TimeSpan timeOfDay, int dayStartShift) =>
            timeOfDay < TimeSpan.FromHours(dayStartShift) ? timeOfDay + TimeSpan.FromDays(1) : timeOfDay;

        public static TimeSpan AsShiftedEndTime(TimeSpan timeOfDay, int dayStartShift) =>
            timeOfDay <= TimeSpan.FromHours(dayStartShift) ? timeOfDay + TimeSpan.FromDays(1) : timeOfDay;
    }
}
