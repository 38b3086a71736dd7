/*
 * Builds per-user lookups of expected daily work time and required presence windows, in seconds,
 * from a global settings snapshot, and answers queries about one user from those lookups.
 * GetExpectedWorkHoursByUser and GetExpectedPresenceByUser produce dictionaries keyed by owner id,
 * and the per-user getters read them. When a user has no entry, the getters fall back to null or
 * to caller-supplied bounds. Both builders return an empty dictionary when the global feature is
 * off or custom work time cannot be updated, so every lookup then misses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

public static class CustomWorkTimeSettingsHelper
{
    /// <summary>
    /// Returns null rather than zero for an absent user, so callers can tell "no setting" apart
    /// from a zero-second expectation.
    /// </summary>
    public static int? GetExpectedDurationForUser(int userId, Dictionary<int, int> expectedUserWorkHoursInSecondsByUser)
    {
        return expectedUserWorkHoursInSecondsByUser.TryGetValue(userId, out var seconds)
            ? seconds
            : null;
    }

    /// <summary>
    /// A user entry replaces both bounds together; otherwise the supplied from and to pass through
    /// unchanged and may themselves be null.
    /// </summary>
    public static Tuple<int?, int?> GetRequiredPresenceForUser(
        int userId,
        int? requiredPresenceFrom,
        int? requiredPresenceTo,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser)
    {
        if (!expectedPresenceByUser.TryGetValue(userId, out var presenceRange))
        {
            return new Tuple<int?, int?>(requiredPresenceFrom, requiredPresenceTo);
        }

        return new Tuple<int?, int?>(presenceRange.Item1, presenceRange.Item2);
    }


    /// <summary>
    /// Unlike GetRequiredPresenceForUser, there is no fallback here: an absent user yields null.
    /// </summary>
    public static int? GetRequiredPresenceFromForUser(
        int userId,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser)
    {
        if (!expectedPresenceByUser.TryGetValue(userId, out var presenceRange))
        {
            return null;
        }

        return presenceRange.Item1;
    }

    public static int? GetRequiredPresenceToForUser(
        int userId,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser)
    {
        if (!expectedPresenceByUser.TryGetValue(userId, out var presenceRange))
        {
            return null;
        }

        return presenceRange.Item2;
    }

    public static Dictionary<int, int> GetExpectedWorkHoursByUser(this IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        var expectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();
        if (!expectedWorkHours.Enabled || !settingsSnapshot.CanUpdateWorkTimeCustomWorkTime())
        {
            return new Dictionary<int, int>();
        }

        // ToDictionary throws if two custom entries share an OwnerId. A user with custom hours
        // enabled gets those hours in seconds, for example 7.5 hours becomes 27000; otherwise the
        // global hours are converted by ExpectedWorkHoursToSeconds. So every owner listed has a
        // value.
        var customWorkTimes = settingsSnapshot.GetWorkTimeCustomWorkTime().ToDictionary(
            a => a.OwnerId,
            a => a.ExpectedWorkHours?.Enabled ?? false
                ? Convert.ToInt32(TimeSpan.FromHours(a.ExpectedWorkHours.Hours!.Value).TotalSeconds)
                : expectedWorkHours.Hours.ExpectedWorkHoursToSeconds());

        return customWorkTimes;
    }

    public static Dictionary<int, Tuple<int, int>> GetExpectedPresenceByUser(IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        var requiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();
        // The day start shift is applied to both the custom and the global times below, so that
        // all windows are expressed in the same shifted seconds.
        var dayStartShift = settingsSnapshot.GetDayStartShift();
        if (!requiredPresence.Enabled || !settingsSnapshot.CanUpdateWorkTimeCustomWorkTime())
        {
            return new Dictionary<int, Tuple<int, int>>();
        }

        var customWorkTimes = settingsSnapshot.GetWorkTimeCustomWorkTime().ToDictionary(
            a => a.OwnerId,
            a => a.RequiredPresence?.Enabled ?? false
                ? new Tuple<int,int>(
                    a.RequiredPresence.StartTimeOfDay!.Value.StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
                    a.RequiredPresence.EndTimeOfDay!.Value.EndTimeSpanToSecondsWithDayStartShift(dayStartShift))
                : new Tuple<int,int>(
                    requiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
                    requiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift)));

        return customWorkTimes;
    }
}
