/*
 * Backs the Google Calendar connection pages: the calendar selection form, the global client id
 * and secret configuration form, OAuth session start, timeline creation and teardown. All
 * persistent state lives in GlobalAppSettings; reads use snapshots, and writes go through an
 * updater whose changes land only on CommitAsync. Changing the client id or secret takes two
 * steps. SaveConfigurationFormAsync returns a confirmed redirect to the edit endpoint, whose
 * EditConfigurationFormAsync deletes every user's calendar timeline and settings before storing
 * the new values. The timeline key stored by CreateTimelineAsync is what DisconnectUserAsync and
 * RemovePluginUsersData later look up and delete.
 */
using System.ComponentModel.Design;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Plugins.Connections.Forms;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;
using ManicTime.Server.Plugins.GoogleCalendar.Authentication;
using ManicTime.Server.Plugins.GoogleCalendar.DataAccess;
using Microsoft.AspNetCore.Http;
using SystemInfo = Oblatix.ManicTime.Shared.SystemInformation.SystemInfo;

namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

public class SettingsService
{
	private readonly DataAccessApi _dataAccessApi;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly ITimelineService _timelineService;
	private readonly IUserDatabase _userDatabase;
	private readonly TranslationCache _translationCache;
	private readonly ConnectionUrls _connectionUrls;
	private readonly IE _ie;
	private readonly WebHostConfiguration _configuration;
	private readonly AuthenticationSessionService _authenticationSessionService;
	private readonly IHttpContextAccessor _httpContextAccessor;
	public static readonly string DeviceId = "334a963d-f703-4a31-801d-c3baaa55c22d";
	/// <summary>
	/// Used both as the timeline source name and as the name of the inherited change-log schema
	/// group in CreateTimelineAsync.
	/// </summary>
	public static readonly string TimelineSourceName = "ManicTime/GoogleCalendar";
	public static readonly string TimelineDeviceName = "Google Calendar";
	/// <summary>
	/// Passed as the second argument of the configuration form.
	/// </summary>
	public static readonly string ConfigurationHelpLink = "https://docs.product.example/docs/server/administration/configuration/google-calendar";

	public SettingsService(
		DataAccessApi dataAccessApi,
		GlobalAppSettings globalAppSettings,
		ITimelineService timelineService,
		IUserDatabase userDatabase,
		TranslationCache translationCache,
		ConnectionUrls connectionUrls,
		IE ie,
		WebHostConfiguration configuration,
		AuthenticationSessionService authenticationSessionService,
		IHttpContextAccessor httpContextAccessor)
	{
		_dataAccessApi = dataAccessApi;
		_globalAppSettings = globalAppSettings;
		_timelineService = timelineService;
		_userDatabase = userDatabase;
		_translationCache = translationCache;
		_connectionUrls = connectionUrls;
		_ie = ie;
		_configuration = configuration;
		_authenticationSessionService = authenticationSessionService;
		_httpContextAccessor = httpContextAccessor;
	}

	/// <summary>
	/// Offers every calendar returned by GetGoogleCalendarSettings as a multi-select option. Save
	/// posts to the "settings" API action, and Cancel goes back to My Connections with no action.
	/// </summary>
	public async Task<ConnectionForm> GetSettingsFormAsync()
	{
		var calendars = await GetGoogleCalendarSettings().ConfigureAwait(false);
		var pluginAppOptions = calendars
			.Select(setting => new ConnectionOption(setting.Summary, setting.Id))
			.ToArray();
		// Only calendars flagged IsChecked are preselected, so the form opens showing the saved
		// choice.
		var selectedOptions = calendars.Where(x => x.IsChecked).Select((x) => x.Id).ToArray();
		var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
		return new ConnectionForm(
			translation.Mapper.GetValueOrDefault("googleCalendar.settings"),
			null,
			new ConnectionField[] {
				new ConnectionMultiSelect(
					"CalendarList",
					translation.Mapper.GetValueOrDefault("googleCalendar.availableCalendars"),
					null, null,
					pluginAppOptions: pluginAppOptions,
					selectedOptions: selectedOptions,
					ifEmptyText: translation.Mapper.GetValueOrDefault("googleCalendar.selectOneCalendar")),
			},
			new[]
			{
				new ConnectionAction(
					translation.Mapper.GetValueOrDefault("save"),
					_connectionUrls.ApiAction("settings"),
					ConnectionActionType.Redirect)
				,
				new ConnectionAction(
					translation.Mapper.GetValueOrDefault("cancel"),
					ConnectionUrls.MyConnections,
					ConnectionActionType.NoAction)
			}
		);
	}

	public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm form)
	{
		// Uses the default-scope updater, not the global-scope one that SaveConfiguration uses for
		// credentials.
		using var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
		SettingsExtensions.SetGoogleCalendarSettings(updater, form.CalendarList);
		await updater.CommitAsync().ConfigureAwait(false);

		return new ConnectionAction("save settings", ConnectionUrls.MyConnections, ConnectionActionType.NoAction);
	}

	/// <summary>
	/// The current request is needed because the redirect-URI labels are derived from it.
	/// </summary>
	public async Task<ConnectionForm> GetConfigurationFormAsync()
	{
		if (_httpContextAccessor.HttpContext == null)
		{
			throw new InvalidOperationException("HttpContext not set");
		}

		// This is null before anything has been saved; the ?. accesses then leave both text fields
		// empty.
		var configuration = _globalAppSettings.GetSnapshot().GetGoogleCalendarConfiguration(_ie);
		var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);

		return new ConnectionForm(
			translation.Mapper.GetValueOrDefault("googleCalendar.configurationTitle"),
			ConfigurationHelpLink,
			new ConnectionField[]
			{
				new ConnectionTextField(
					"clientId",
					translation.Mapper.GetValueOrDefault("googleCalendar.clientId"),
					value: configuration?.ClientId),
				new ConnectionTextField(
					"clientSecret",
					translation.Mapper.GetValueOrDefault("googleCalendar.clientSecret"),
					value: configuration?.ClientSecret),
				new ConnectionLabelsField(
					"redirectUris",
					translation.Mapper.GetValueOrDefault("googleCalendar.redirectUris"),
					null,
					null,
					_httpContextAccessor.HttpContext.Request.GetPossibleUrls(_configuration, _connectionUrls
						.RedirectUriEndpoint()), translation.Mapper.GetValueOrDefault("googleCalendar.redirectUrisHelp")),
			},
			new[]
			{
				new ConnectionAction(
					translation.Mapper.GetValueOrDefault("googleCalendar.testConnection"),
					_connectionUrls.ApiAction("testconnection"),
					ConnectionActionType.Redirect),
				new ConnectionAction(
					translation.Mapper.GetValueOrDefault("save"),
					_connectionUrls.ApiAction("configure"),
					ConnectionActionType.Redirect),
				new ConnectionAction(
					translation.Mapper.GetValueOrDefault("cancel"),
					ConnectionUrls.ConnectionsConfiguration,
					ConnectionActionType.NoAction)
			}
		);
	}

	/// <summary>
	/// If no configuration exists yet, or the id and secret are unchanged, the configuration is
	/// stored directly. A changed id or secret stores nothing here. Instead a Redirect action to
	/// the edit endpoint is returned, carrying a confirm message, and the destructive save happens
	/// there.
	/// </summary>
	public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration)
	{
		var existingConfiguration = _globalAppSettings.GetSnapshot().GetGoogleCalendarConfiguration(_ie);
		if (existingConfiguration != null)
		{
			if (!existingConfiguration.ClientSecret.Equals(configuration.ClientSecret) ||
			    !existingConfiguration.ClientId.Equals(configuration.ClientId))
			{
				var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);

				// Falls back to the English text when the mapper has no value for this key.
				var confirmMessage = translation.Mapper.GetValueOrDefault("googleCalendar.saveConfigurationWarning") ??
									 "Client Id and/or Client secret changed. All user data will be deleted. Are you sure?";
				
				return new ConnectionAction("from save to edit", _connectionUrls.EditConfiguration(), ConnectionActionType.Redirect, confirmMessage);
			}
		}

		await SaveConfiguration(configuration).ConfigureAwait(false);

		return new ConnectionAction("from save", ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.NoAction);
	}

	/// <summary>
	/// Removes every user's calendar timeline and settings first, and only then stores the new
	/// configuration.
	/// </summary>
	public async Task<ConnectionAction> EditConfigurationFormAsync(
		Configuration configuration,
		CancellationToken cancellationToken)
	{
		await RemovePluginUsersData(cancellationToken).ConfigureAwait(false);
		await SaveConfiguration(configuration).ConfigureAwait(false);

		return new ConnectionAction("edit config", ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.NoAction);
	}

	public async Task<ConnectionAction> DisconnectUserAsync()
	{
		// The key is read from the default settings scope; the same scope's calendar settings are
		// cleared below.
		var timelineKey = _globalAppSettings.GetSnapshot().GetGoogleCalendarTimelineKey();
		await _timelineService
			.DeleteTimelineAsync(timelineKey, "User removed google calendar plugin")
			.ConfigureAwait(false);
		// The settings are cleared only after the timeline delete returns. If that delete throws,
		// the stored key survives for a retry.
		using (var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false))
		{
			updater.DeleteGoogleCalendar();

			await updater.CommitAsync().ConfigureAwait(false);

			return new ConnectionAction("disconnected", null, ConnectionActionType.Disconnected);
		}
	}

	/// <summary>
	/// Clears per-user timelines and settings first, then deletes the calendar settings in the
	/// global scope. The returned action reports Disconnected.
	/// </summary>
	public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
	{
		await RemovePluginUsersData(cancellationToken).ConfigureAwait(false);
		await RemoveConfiguration().ConfigureAwait(false);
		return new ConnectionAction("remove all", null, ConnectionActionType.Disconnected);
	}

	public async Task CreateTimelineAsync(ServerUser user, SystemEnvironment homeEnvironment,
		CancellationToken cancellationToken)
	{
		// The new timeline gets a fresh GUID key. The key saved below, though, is the one returned
		// by the timeline service.
		var timelineKey = Guid.NewGuid().ToString();
		var source = new TimelineSource(TimelineSourceName);
		var createTimelineArgs = CreateTimeline
			.External(
				timelineKey,
				singleInstanceKey: null,
				homeEnvironment: homeEnvironment,
				ownerId: user.UserId,
				name: null,
				changeLogSchemaGroup: ChangeLogSchemas.Group.CreateInherited(TimelineSourceName, new Version(1, 0, 0, 0)),
				timelineProperties: null,
				createdOnSystemEnvironment: SystemEnvironment.CreateCurrent(SystemInfo.Current,
					_globalAppSettings.GetSnapshot().GetEnvironment()),
				source: source);
		var timeline = await _timelineService.CreateTimelineAsync(
			createTimelineArgs,
			cancellationToken
		).ConfigureAwait(false);

		// Storing the key lets DisconnectUserAsync and RemovePluginUsersData find this timeline
		// later.
		using var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
		updater.SetGoogleCalendarTimelineKey(timeline.TimelineKey);
		await updater
			.CommitAsync();
	}

	/// <summary>
	/// Builds a non-test OAuth session from the stored global configuration, and StartSession's URL
	/// is returned as a NoAction action. When no redirect URI is stored, the absolute URL of the
	/// redirect endpoint for the current request is used instead.
	/// </summary>
	public ConnectionAction GetOAuthUriAction()
	{
		if (_httpContextAccessor.HttpContext == null)
		{
			throw new InvalidOperationException("HttpContext not set");
		}

		var configuration = _globalAppSettings.GetSnapshot().GetGoogleCalendarConfiguration(_ie);
		var session = new AuthenticationSession(new Configuration(
				configuration.ClientId,
				configuration.ClientSecret,
				configuration.RedirectUri ??
				_httpContextAccessor.HttpContext.Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint())
			),
			IsTest: false
		);

		var url = _authenticationSessionService.StartSession(session);

		return new ConnectionAction("OAuthUri", url, ConnectionActionType.NoAction);
	}
	
	/// <summary>
	/// Visits all users and reads each one's own "User" scope, keyed by UserId. Users without a
	/// stored timeline key are skipped. For each of the others, the timeline is deleted and then
	/// that user's calendar settings are cleared and committed, one user at a time.
	/// </summary>
	private async Task RemovePluginUsersData(CancellationToken cancellationToken)
	{
		var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
		foreach (var user in users)
		{
			var timelineKey = _globalAppSettings.GetSnapshot(new SettingsScope("User", user.UserId.ToString()))
				.GetGoogleCalendarTimelineKey();

			if (timelineKey != null)
			{
				await _timelineService.DeleteTimelineAsync(timelineKey, "Admin removed Google Calendar plugin")
					.ConfigureAwait(false);
				using (var updater = await _globalAppSettings
					       .GetUpdaterAsync(new SettingsScope("User", user.UserId.ToString())).ConfigureAwait(false))
				{
					updater.DeleteGoogleCalendar();
					await updater.CommitAsync().ConfigureAwait(false);
				}
			}
		}
	}

	private async Task SaveConfiguration(Configuration configuration)
	{
		// The global-scope updater makes the credentials apply to every user.
		using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
		updater.SetGoogleCalendarConfiguration(configuration, _ie);
		await updater.CommitAsync().ConfigureAwait(false);
	}

	private async Task RemoveConfiguration()
	{
		using var globalUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
		globalUpdater.DeleteGoogleCalendar();
		await globalUpdater.CommitAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Merges the live calendar list with the stored selection. If the selection is null or empty,
	/// the calendars are returned exactly as CreateFromCalendar built them. Otherwise each one is
	/// rebuilt with IsChecked true only when its Id appears in the selection. For example, with
	/// stored ids [a] and account calendars a and b, a is checked and b is not.
	/// </summary>
	private async Task<SettingsCalendar[]> GetGoogleCalendarSettings()
	{
		var snapshot = _globalAppSettings.GetSnapshot();
		var selectedCalendarSettingItems = snapshot.GetGoogleCalendarSettings();
		var calendarList = await _dataAccessApi.GetCalendarList().ConfigureAwait(false);

		var settingsCalendars = calendarList
			.Select(SettingsCalendar.CreateFromCalendar)
			.ToArray();

		if (selectedCalendarSettingItems.IsNullOrEmpty())
			return settingsCalendars;

		return settingsCalendars
			.Select(c => new SettingsCalendar(
				c.Id,
				c.Summary,
				c.BackgroundColor,
				c.Description,
				selectedCalendarSettingItems.Contains(c.Id)
			))
			.ToArray();
	}
}
