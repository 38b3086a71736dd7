using System;

namespace Oblatix.ManicTime.Server.Settings
{
    /// <summary>
    /// Times of day in a day that starts <c>dayStartShift</c> hours after midnight: a time before the day's start
    /// belongs to the end of the day (24 hours later).
    /// </summary>
    public static class TimeShiftHelper
    {
        public static TimeSpan AsShiftedStartTime(TimeSpan timeOfDay, int dayStartShift) =>
            timeOfDay < TimeSpan.FromHours(dayStartShift) ? timeOfDay + TimeSpan.FromDays(1) : timeOfDay;

        /// <summary>As <see cref="AsShiftedStartTime"/>, but an end at the day's start is the end of the day.</summary>
        public static TimeSpan AsShiftedEndTime(TimeSpan timeOfDay, int dayStartShift) =>
            timeOfDay <= TimeSpan.FromHours(dayStartShift) ? timeOfDay + TimeSpan.FromDays(1) : timeOfDay;
    }
}
