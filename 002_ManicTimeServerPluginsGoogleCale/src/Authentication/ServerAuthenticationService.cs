/*
 * Gets working Google credentials for server-side calls from the stored calendar configuration and
 * refresh token. When the returned refresh token differs from the stored one, it is written back
 * to the global settings before the credentials are returned. Later calls therefore start from the
 * newest token.
 */
using ManicTime.Server.Plugins.GoogleCalendar.Settings;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

public class ServerAuthenticationService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly AuthenticationService _authenticationService;
    private readonly IE _ie;

    public ServerAuthenticationService(GlobalAppSettings globalAppSettings, AuthenticationService authenticationService, IE ie)
    {
        _globalAppSettings = globalAppSettings;
        _authenticationService = authenticationService;
        _ie = ie;
    }

    public async Task<Credentials> EnsureAuthenticatedAsync()
    {
        var snapshot = _globalAppSettings.GetSnapshot();
        var refreshToken = snapshot.GetGoogleCalendarRefreshToken(_ie);
        var credentials = await _authenticationService
            .EnsureAuthenticatedAsync(snapshot.GetGoogleCalendarConfiguration(_ie), refreshToken).ConfigureAwait(false);

        // A plain string comparison: a stored null and a new token count as a change, and
        // identical tokens skip the settings write.
        if (credentials.RefreshToken != refreshToken)
        {
            using var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
            updater.SetGoogleCalendarRefreshToken(credentials.RefreshToken, _ie);
            await updater.CommitAsync().ConfigureAwait(false);
        }

        return credentials;
    }
}
