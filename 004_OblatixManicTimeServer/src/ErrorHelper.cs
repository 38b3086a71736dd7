/*
 * Builds the error text for a failure on a timeline, adding the owner's display name, device name
 * and schema type name to the key when these can be loaded. CreateTimelineErrorMessageAsync falls
 * back to the bare key when GetTimelineDescriptionAsync returns null, which happens when the
 * timeline is not found or any lookup throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
        {
            var Timeline = await GetTimelineDescriptionAsync(timelineKey, cancellationToken).ConfigureAwait(false);

            return Timeline == null
                ? $"Error on timeline {timelineKey}. {ex}"
                : $"Error on timeline {Timeline.Item1}, {Timeline.Item2}, {Timeline.Item3}, {Timeline.Item4}. {ex}";
        }

        private async Task<Tuple<string, string, string, string>> GetTimelineDescriptionAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var Timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);

                if (Timeline == null)
                    return null;

                var Users = await _userDatabase.GetUsersAsync(cancellationToken, Timeline.OwnerId).ConfigureAwait(false);
                // SingleOrDefault gives null for no users, which leaves the display name empty;
                // more than one user throws, and the catch turns that into the bare-key message.
                var ServerUser = Users.SingleOrDefault();
                return Tuple.Create(timelineKey, ServerUser == null ? "" : ServerUser.DisplayName, Timeline.GetDeviceDisplayName(), Timeline.Schema.Type.Name);
            }
            catch (Exception ex)
            {
                // A lookup failure is logged and swallowed so it does not replace the exception
                // being reported.
                ApplicationLog.WriteError(ex);
                return null;
            }
        }
    }
}
