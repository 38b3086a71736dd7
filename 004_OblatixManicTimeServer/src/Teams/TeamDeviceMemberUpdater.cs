/*
 * Keeps team memberships in step when a user renames a device. It first checks whether any of the
 * user's cached timelines still shows the old device name. If one does, the old membership stays
 * and the new name is added; if none does, the old membership is replaced. Only teams whose member
 * list actually changes are saved. An async lock serialises the runs on one instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines.Caching;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Server.Teams
{
    public class TeamDeviceMemberUpdater
    {
        private readonly TeamDatabase _teamDatabase;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly ITimelineCache _timelineCache;
        private readonly AsyncLock _asyncLock = new AsyncLock();

        public TeamDeviceMemberUpdater(TeamDatabase teamDatabase, TimelineEnvironmentDatabase timelineEnvironmentDatabase, ITimelineCache timelineCache)
        {
            _teamDatabase = teamDatabase;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelineCache = timelineCache;
        }

        public async Task UpdateTeamDeviceMembersAsync(int userId, string oldDeviceName, string newDeviceName, CancellationToken cancellationToken)
        {
            // Names are compared ignoring case, so a rename that only changes case, or one with a
            // null name, changes nothing.
            if (oldDeviceName == null || newDeviceName == null || oldDeviceName.EqualsIgnoringCase(newDeviceName))
            {
                return;
            }

            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // Keyed by environment id; ToDictionary throws if two environments share an id.
                Dictionary<string, TimelineEnvironment> timelineEnvironmentsDic = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Environment.EnvironmentId);
                // True if another of this user's timelines still displays the old name, in which
                // case that device membership must be kept.
                bool oldDeviceNameExists = _timelineCache
                    .Timelines
                    .Any(a =>
                        a.OwnerId == userId
                        && timelineEnvironmentsDic.ContainsKey(a.EnvironmentId)
                        && oldDeviceName.EqualsIgnoringCase(a.GetDeviceDisplayName(timelineEnvironmentsDic[a.EnvironmentId])));

                foreach (var team in await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                {
                    var newMembers = GetNewTeamMembers(team.Members, userId, oldDeviceName, newDeviceName, oldDeviceNameExists).ToArray();
                    // Teams whose members come out equivalent are not saved.
                    if (!team.Members.IsEquivalentTo(newMembers))
                    {
                        await _teamDatabase.SaveAsync(team.SetMembers(newMembers), cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Lazy iterator, materialised by the caller. Example: members (5,"PC1") and (7,"PC1"),
        /// user 5, renaming "PC1" to "Laptop" with no remaining "PC1" timeline, yields (7,"PC1")
        /// then (5,"Laptop"). If a "PC1" timeline remains, (5,"PC1") is kept as well. If
        /// (5,"Laptop") is already a member, nothing is appended.
        /// </summary>
        private IEnumerable<TeamMember> GetNewTeamMembers(IEnumerable<TeamMember> oldTeamMembers, int userId, string oldDeviceName, string newDeviceName, bool oldDeviceNameExists)
        {
            bool oldDeviceNameFound = false;
            bool newDeviceNameFound = false;
            foreach (var member in oldTeamMembers)
            {
                if (member.UserId == userId)
                {
                    if (oldDeviceName.EqualsIgnoringCase(member.DeviceName))
                    {
                        oldDeviceNameFound = true;
                        if (!oldDeviceNameExists)
                        {
                            // Dropping this entry skips the new-name check, which cannot match
                            // anyway because the old and new names differ.
                            continue;
                        }
                    }

                    if (newDeviceName.EqualsIgnoringCase(member.DeviceName))
                    {
                        newDeviceNameFound = true;
                    }
                }

                yield return member;
            }

            // The new name is added only for teams that contained the old device, and never twice.
            if (oldDeviceNameFound && !newDeviceNameFound)
            {
                yield return new TeamMember(userId, newDeviceName);
            }
        }
    }
}
