/*
 * Reads and writes the screenshot settings as separate global keys under the screenshots prefix,
 * one key per record field.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

public sealed record ScreenshotsSettings(bool Enabled, string Dir, ScreenshotsDayCacheSettings DayCache, int? KeepDays, bool MultiUser)
{
	public const string DefaultDir = "Screenshots";

	/// <summary>
	/// A null Dir falls back to the Screenshots folder before Paths.GetAbsolutePath resolves it.
	/// </summary>
	public string GetAbsoluteDir() => Paths.GetAbsolutePath(Dir ?? DefaultDir);
}

public sealed record ScreenshotsDayCacheSettings(int? MaxDays);

public static class ScreenshotsSettingsExtensions
{
	/// <summary>
	/// A missing or null enabled value becomes false; the other fields take Get's result as it
	/// comes.
	/// </summary>
	public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
		new(snapshot.Get<bool?>("screenshots.enabled") ?? false, snapshot.Get<string>("screenshots.dir"),
			snapshot.Get<ScreenshotsDayCacheSettings>("screenshots.dayCache"), snapshot.Get<int?>("screenshots.keepDays"), snapshot.Get<bool>("screenshots.multiUser"));

	public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings value)
	{
		updater.Update("screenshots.enabled", value.Enabled);
		updater.Update("screenshots.dir", value.Dir);
		updater.Update("screenshots.dayCache", value.DayCache);
		updater.Update("screenshots.keepDays", value.KeepDays);
		updater.Update("screenshots.multiUser", value.MultiUser);
	}
}
