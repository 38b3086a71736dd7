/*
 * Reads and writes the day start shift as a whole number of hours under one settings key.
 * TimeSpan.FromHours builds the TimeSpan form.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DayStartShift;

public static class DayStartShiftSettingsExtensions
{
	public static int GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int>("display.dayStartShift");

	public static TimeSpan GetDayStartShiftAsTimeSpan(this IGlobalAppSettingsSnapshot snapshot) => TimeSpan.FromHours(snapshot.GetDayStartShift());

	public static void SetDayStartShift(this IGlobalAppSettingsUpdater updater, int value) => updater.Update("display.dayStartShift", value);
}
