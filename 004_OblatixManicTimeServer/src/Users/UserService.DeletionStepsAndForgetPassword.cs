/*
 * Handles user cleanup and lookups for UserService: removing a user's custom work-time entries
 * from settings, deleting the timelines a user owns, fetching a non-deleted user by type and key,
 * and recording a password reset. The settings change uses an updater whose scope depends on the
 * authentication type and the multitenancy flag. It is committed only when something was removed.
 * Both lookups filter out users marked as deleted and expect at most one match.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveCustomWorkTimeOfUser(int userId,
            CancellationToken cancellationToken)
        {
            var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot(null, false);
            // Only OpenIdConnect with multitenancy.enabled uses the updater from GetUpdaterAsync;
            // every other combination edits the global scope.
            var useUserUpdater =
                globalAppSettingsSnapshot.AuthenticationType() == "OpenIdConnect" &&
                globalAppSettingsSnapshot.Get<bool>("multitenancy.enabled");

            using var settingsUpdater = useUserUpdater
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            var customWorkTime = settingsUpdater.GetWorkTimeCustomWorkTime();

            // ToArray materializes the matches before RemoveRange edits the list, so the query is
            // not re-enumerated over a list being changed.
            var removedCustomWorkTimes = customWorkTime.Where(_ => _.OwnerId == userId).ToArray();
            // When the user owns no entries, nothing is set or committed.
            if (removedCustomWorkTimes.Any())
            {
                customWorkTime.RemoveRange(removedCustomWorkTimes);

                settingsUpdater.SetWorkTimeCustomWorkTime(customWorkTime);

                await settingsUpdater.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        public async Task DeleteUserTimelinesAsync(
            int userId, CancellationToken cancellationToken)
        {
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken)
                .ConfigureAwait(false);

            // The filter is lazy and is enumerated once by the loop below.
            var userTimelines = timelines.Where(_ => _.OwnerId == userId);

            // Deletions run one at a time; if one throws, the remaining timelines are left in
            // place.
            foreach (var timeline in userTimelines)
#pragma warning disable CS0618
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser",
#pragma warning restore CS0618
                        environment: null,
                        cancellationToken)
                    .ConfigureAwait(false);
        }

        public async Task<ServerUser> GetAsync(IUserSource userSource,
            CancellationToken cancellationToken)
        {
            using var operation = Profiler.Task("UserService.GetAsync", null);

            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(
                    userSource.UserType, userSource.UserKey), cancellationToken)
                .ConfigureAwait(false);
            // Returns null when no user matches; SingleOrDefault throws if more than one row
            // matches.
            return users.SingleOrDefault();
        }

        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser,
            CancellationToken cancellationToken)
        {
            using var operation = Profiler.Task("UserService.ForgetPasswordAsync", null);

            // Both a non-empty reset secret and a reset date are required; either missing raises
            // ArgumentException before any database access.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
                manicTimeUser.PasswordResetDate is null)
                throw new ArgumentException("ForgetPassword arguments are missing.");

            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(
                    manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                .ConfigureAwait(false);
            var databaseUser = users.SingleOrDefault();

            // An unknown user yields null rather than an error.
            if (databaseUser is null)
                return null;

            // A user whose LockSecret is already set is not changed or saved, and null is
            // returned.
            if (!string.IsNullOrEmpty(databaseUser.LockSecret))
                return null;

            // The secret is converted with AsLockSecret and passed with the date; the user
            // returned by ForgetPassword is the one saved.
            var user = databaseUser.ForgetPassword(
                manicTimeUser.PasswordResetSecret.AsLockSecret(),
                manicTimeUser.PasswordResetDate.Value);

            return await _userDatabase.SaveAsync(user, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
