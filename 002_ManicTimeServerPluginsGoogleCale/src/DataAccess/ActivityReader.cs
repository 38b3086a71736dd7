/*
 * Turns Google Calendar events for a local time window into external-source groups and activities
 * for a timeline. It reads the stored calendar selection from a fresh settings snapshot and asks
 * DataAccessApi for the events, grouped by calendar. Each calendar then becomes one group, and
 * each event becomes one activity filed under that group's id.
 */
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using ManicTime.Server.Plugins.GoogleCalendar.Settings;

namespace ManicTime.Server.Plugins.GoogleCalendar.DataAccess;

public class ActivityReader : IExternalSourceActivityReader
{
	/// <summary>
	/// Both dependencies are Lazy, so they are resolved on the first GetActivitiesAsync call rather
	/// than when the reader is constructed.
	/// </summary>
	private readonly Lazy<DataAccessApi> _dataAccessApi;
	private readonly Lazy<GlobalAppSettings> _globalAppSetting;

	public ActivityReader(
		Lazy<DataAccessApi> dataAccessApi,
		Lazy<GlobalAppSettings> globalAppSetting
	)
	{
		_dataAccessApi = dataAccessApi;
		_globalAppSetting = globalAppSetting;
	}

	public async Task<ExternalSourceActivityReaderResult> GetActivitiesAsync(
		Timeline timeline,
		DateTime fromLocalTime,
		DateTime toLocalTime,
		TimeSpan timezoneOffset,
		CancellationToken cancellationToken
	)
	{
		// A new snapshot is taken on every call, so a changed calendar selection takes effect on
		// the next read.
		var snapshot = _globalAppSetting.Value.GetSnapshot();
		var selectedCalendarSettingItems = snapshot.GetGoogleCalendarSettings();
		var groupedCalendarEvents = await _dataAccessApi.Value
			.GetCalendarEventsAsync(fromLocalTime, toLocalTime, selectedCalendarSettingItems, timezoneOffset)
			.ConfigureAwait(false);
		
		var groups = new Dictionary<string, ExternalSourceGroup>();
		var activities = new Dictionary<string, ExternalSourceActivity>();

		foreach (var calendarGroup in groupedCalendarEvents)
		{
			var externalSourceGroup = new ExternalSourceGroup(calendarGroup.Id, calendarGroup.Title,
				ColorHelper.ToRgbString(calendarGroup.Color));
			// Add throws if two calendar groups share an Id, unlike the TryAdd used for activities
			// below.
			groups.Add(externalSourceGroup.GroupId, externalSourceGroup);

			foreach (var calendarEvent in calendarGroup.CalendarEvents)
			{
				var externalSourceActivity = new ExternalSourceActivity(
					calendarEvent.Id,
					externalSourceGroup.GroupId,
					calendarEvent.Summary,
					calendarEvent.Description,
					calendarEvent.StartTime,
					calendarEvent.EndTime
				);

				// TryAdd keeps the first event with a given id and drops later ones. If the same
				// event comes back under two selected calendars, it stays in the first calendar's
				// group.
				activities.TryAdd(externalSourceActivity.ActivityId, externalSourceActivity);
			}
		}
		
		return new ExternalSourceActivityReaderResult(activities, groups);
	}
}
