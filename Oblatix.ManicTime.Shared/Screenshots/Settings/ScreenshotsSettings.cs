using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>Whether the server keeps the clients' screenshots, and where (a path beside the program unless set).</summary>
public sealed record ScreenshotsSettings(bool Enabled, string Dir)
{
	public const string DefaultDir = "Screenshots";

	public string GetAbsoluteDir() => Paths.GetAbsolutePath(Dir ?? DefaultDir);
}

public static class ScreenshotsSettingsExtensions
{
	public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
		new(snapshot.Get<bool?>("screenshots.enabled") ?? false, snapshot.Get<string>("screenshots.dir"));
}
