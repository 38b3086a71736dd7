/*
 * Typed getters and setters for the plugin's "zoom." settings keys. The refresh token and client
 * secret pass through ie.E when written and ie.DOrNull when read, so values read here correspond
 * to values written through these setters. Every setter uses UpdateOptions.SingleSignedInUser.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Server.Plugins.Zoom.Settings;

public static class SettingsExtensions
{
    public static string? GetZoomRefreshToken(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
    {
        var value = appSettingsSnapshot.Get<string>("zoom.refreshToken");
        // A missing value returns null without calling ie.
        return value == null ? null : ie.DOrNull(value);
    }

    public static void SetZoomRefreshToken(this IGlobalAppSettingsUpdater updater, string value, IE ie)
        => updater.Update("zoom.refreshToken", ie.E(value), UpdateOptions.SingleSignedInUser);

    public static string? GetZoomTimelineKey(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
        => appSettingsSnapshot.Get<string>("zoom.timelineKey");

    public static void SetZoomTimelineKey(this IGlobalAppSettingsUpdater updater, string value)
        => updater.Update("zoom.timelineKey", value, UpdateOptions.SingleSignedInUser);

    public static Configuration? GetZoomConfiguration(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
    {
        var value = appSettingsSnapshot.Get<Configuration>("zoom.configuration");
        if (value == null)
        {
            return null;
        }

        // The with expression copies the record, so only the returned copy carries the converted
        // ClientSecret; a null secret stays null.
        return value with { ClientSecret = value.ClientSecret == null ? null : ie.DOrNull(value.ClientSecret) };
    }

    public static void SetZoomConfiguration(this IGlobalAppSettingsUpdater updater, Configuration value, IE ie) =>
        updater.Update("zoom.configuration", value with { ClientSecret = value.ClientSecret == null ? null : ie.E(value.ClientSecret) }, UpdateOptions.SingleSignedInUser);

    /// <summary>
    /// Read as stored, with no ie step.
    /// </summary>
    public static string? GetZoomVerificationToken(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        return appSettingsSnapshot.Get<string>("zoom.verificationToken");
    }

    public static void DeleteZoom(this IGlobalAppSettingsUpdater updater) => updater.Delete("zoom");
}
