/*
 * Reads scheduled Zoom meetings for a requested local time window and turns them into
 * external-source activities for a timeline. The window is shifted back by the timezone offset
 * before the data provider is queried. Each meeting's start is then shifted forward again, so the
 * provider works in offset-free time while the results come back in local time. All meetings of
 * one call go into a single group created for that call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using ManicTime.Server.Plugins.Zoom.Settings;

namespace ManicTime.Server.Plugins.Zoom.DataAccess
{
    public class ActivityReader : IExternalSourceActivityReader
    {
        /// <summary>
        /// Lazy, so the data provider is built only when activities are first read.
        /// </summary>
        private readonly Lazy<DataProvider> _dataProvider;

        public ActivityReader(Lazy<DataProvider> dataProvider)
        {
            _dataProvider = dataProvider;
        }

        public async Task<ExternalSourceActivityReaderResult> GetActivitiesAsync(
            Timeline timeline,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            TimeSpan timezoneOffset,
            CancellationToken cancellationToken)
        {
            // Example: a window of 09:00 to 17:00 local with an offset of +02:00 queries meetings
            // from 07:00 to 15:00.
            var activities = await _dataProvider.Value
                .GetMeetings(fromLocalTime.Subtract(timezoneOffset), toLocalTime.Subtract(timezoneOffset))
                .ConfigureAwait(false);

            // The group id is a new GUID on every call, so it is not stable between reads.
            var group = new ExternalSourceGroup(
                Guid.NewGuid().ToString(),
                SettingsService.TimelineDeviceName,
                ColorHelper.ToRgbString(ColorHelper.RgbValuesToColor(149, 186, 137)));

            var items = new System.Collections.Generic.Dictionary<string, ExternalSourceActivity>();

            foreach (var activity in activities)
            {
                // A meeting starting at 07:30 with Duration 45 at offset +02:00 becomes 09:30 to
                // 10:15, since Duration is added as minutes.
                var externalActivity = new ExternalSourceActivity(
                    activity.Uuid,
                    group.GroupId,
                    activity.Topic,
                    activity.Agenda,
                    activity.StartTime.Add(timezoneOffset),
                    activity.StartTime.Add(timezoneOffset).AddMinutes(activity.Duration));
                // Dictionary.Add throws if two meetings share the same Uuid.
                items.Add(externalActivity.ActivityId, externalActivity);
            }

            var groups = new System.Collections.Generic.Dictionary<string, ExternalSourceGroup>
            {
                { group.GroupId, group }
            };

            return new ExternalSourceActivityReaderResult(items, groups);
        }
    }
}
