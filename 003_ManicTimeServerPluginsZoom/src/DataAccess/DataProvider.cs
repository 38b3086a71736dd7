/*
 * Loads every page of scheduled meetings through DataAccessApi, then filters them to a time range
 * in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace ManicTime.Server.Plugins.Zoom.DataAccess
{
    public class DataProvider
    {
        private readonly DataAccessApi _dataAccessApi;

        public DataProvider(DataAccessApi dataAccessApi)
        {
            _dataAccessApi = dataAccessApi;
        }

        public async Task<ZoomMeeting[]> GetMeetings(DateTime from, DateTime to)
        {
            var meetings = await GetMeetings().ConfigureAwait(false);

            // The range is half-open: a meeting starting exactly at from is kept, and one starting
            // exactly at to is dropped.
            return meetings.Where(m => from <= m.StartTime && m.StartTime < to).ToArray();
        }

        private async Task<ZoomMeeting[]> GetMeetings()
        {
            var meetingsDtoList = new List<ZoomMeeting>();

            var newPage = 1;
            int numberOfPages;

            // The do-while always fetches page 1, and the PageCount of each response sets the
            // bound. With PageCount 3, pages 1, 2 and 3 are read; with 0 or 1, the loop stops
            // after the first page.
            do
            {
                var response = await _dataAccessApi.DoGetScheduledMeetingsAsync(newPage).ConfigureAwait(false);
                numberOfPages = response.PageCount;
                newPage += 1;
                meetingsDtoList.AddRange(response.Meetings);
            } while (newPage <= numberOfPages);

            return meetingsDtoList.ToArray();
        }
    }
}
