using System;
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Oblatix.ManicTime.Server.CacheHandling;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Core;
using Oblatix.ManicTime.Server.Dashboards;
using Oblatix.ManicTime.Server.Groups;
using Oblatix.ManicTime.Server.Http;
using Oblatix.ManicTime.Server.Jira;
using Oblatix.ManicTime.Server.Migration;
using Oblatix.ManicTime.Server.Observability;
using Oblatix.ManicTime.Server.PersonalReport;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Server.Projects;
using Oblatix.ManicTime.Server.Projects.Dto;
using Oblatix.ManicTime.Server.Projects.Recognition;
using Oblatix.ManicTime.Server.Readers.Timelines.Exceptions;
using Oblatix.ManicTime.Server.ReportRounding;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Reporting;
using Oblatix.ManicTime.Server.RuleSets;
using Oblatix.ManicTime.Server.Rules;
using Oblatix.ManicTime.Server.Scheduler;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Sharing;
using Oblatix.ManicTime.Server.Snapshots;
using Oblatix.ManicTime.Server.Summaries.InMemory;
using Oblatix.ManicTime.Server.Tags;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Timetable.WorkTimeRange;
using Oblatix.ManicTime.Server.TNA;
using Oblatix.ManicTime.Server.TNA.Dto;
using Oblatix.ManicTime.Server.Updates;
using Oblatix.ManicTime.Server.Users.Data;
using Oblatix.ManicTime.Server.Users.Settings;
using Oblatix.ManicTime.Server.Utils.NetUpdater;
using Oblatix.ManicTime.Server.Utils.NetUpdater.UpdateStatuses;
using Oblatix.ManicTime.Server.Workflows;
using Oblatix.ManicTime.Server.Workgroups.WorkgroupCodes;
using Oblatix.ManicTime.Shared.AdminLog;
using Oblatix.ManicTime.Shared.Cloud.Communication.Http.Platform;
using Oblatix.ManicTime.Shared.Communication;
using Oblatix.ManicTime.Shared.Communication.Http;
using Oblatix.ManicTime.Shared.Communication.Http.Organization;
using Oblatix.ManicTime.Shared.Communication.Http.Platform;
using Oblatix.ManicTime.Shared.Communication.Http.Server;
using Oblatix.ManicTime.Shared.Configuration;
using Oblatix.ManicTime.Shared.Exceptions;
using Oblatix.ManicTime.Shared.ExtensionMethods;
using Oblatix.ManicTime.Shared.Files;
using Oblatix.ManicTime.Shared.Hierarchy;
using Oblatix.ManicTime.Shared.RuleSets;
using Oblatix.ManicTime.Shared.Sharing;
using Oblatix.ManicTime.Shared.Snapshots;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.DayStatuses;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Workflows;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            if (manicTimeUser.UserId < 0)
            {
                throw new EntityNotFoundException<ManicTimeUser>(manicTimeUser);
            }

            var user = await GetUserAsync(manicTimeUser.UserId, cancellationToken);
            if (user == null)
            {
                throw new UserNotFoundException("username " + manicTimeUser);
            }

            if (user.UserType == UserTypeNames.Windows)
            {
                throw new WindowsUsersPasswordCannotBeChangedException();
            }

            manicTimeUser.CopyFrom(user);
            manicTimeUser.Password = null;
            return user;
        }

        [SupportedOSPlatform("windows")]
        private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            var searcher = CreateDirectorySearcherForPrincipalName(this.configuration.ADserver, this.configuration.ADuser, this.configuration.ADpassword, user.Username);
            try
            {
                var searchResults = searcher.FindAll();
                string splitChar;
                try
                {
                    var settings = await this.serverSettingsFetcher.GetServerSettingsAsync(cancellationToken);
                    splitChar = settings.AdSplitCharProcessed;
                }
                catch (Exception e)
                {
                    splitChar = ",";
                    this.log.Error(e, "Verifying CN format from active directory failed!");
                }

                foreach (SearchResult result in searchResults)
                {
                    string cnFormat = result.GetDirectoryEntry().Properties["cn"].Value.ToString();
                    if (cnFormat.IndexOf(splitChar) > -1)
                    {
                        var nameWords = cnFormat.Split(splitChar.ToCharArray());
                        var reversedNames = nameWords.Select(x => x.Trim()).Reverse();
                        user.Name = String.Join(" ", reversedNames);
                    }
                    else
                    {
                        this.log.Error($"{user.Username} CN does not contain split character!");
                    }
                }
            }
            catch (Exception e)
            {
                this.log.Error(e, "Reading name from active directory failed!");
            }
        }
        
        private async Task RemoveAllUserReferencesAsync(int userId, CancellationToken cancellationToken)
        {
            await this.groupService.RemoveAllUserRefferencesAsync(userId, cancellationToken).ConfigureAwait(false);
            await this.sharingService.RemoveAllUserRefferencesAsync(userId, cancellationToken).ConfigureAwait(false);
            await this.RemoveAllTimelineGroupReferencesOfUserAsync(userId, cancellationToken);
        }

        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            var allCustomWorkTimeSettings = await this.customWorkTimeSettingsService.GetAllCustomWorkTimeSettingsAsync(cancellationToken).ConfigureAwait(false);
            foreach (var customWorkTimeSettings in allCustomWorkTimeSettings.Where(x => x.OwnerId == userId))
            {
                await this.customWorkTimeSettingsService.DeleteCustomWorkTimeSettingsAsync(customWorkTimeSettings, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var allTimelines = await this.timelineService.GetTimelinesByOwnerIdAsync(userId, cancellationToken).ConfigureAwait(false);
            foreach (var timeline in allTimelines.Where(x => x.OwnerId == userId))
            {
                await this.timelineService.DeleteTimelineAsync(new TimelineInfo(timeline), cancellationToken).ConfigureAwait(false);
            }
        }
    
        public IUserSource CreateUserSource(
            string username,
            string displayName = null,
            string password = null,
            string token = null,
            string cookieSecret = null,
            string lockSecret = null,
            string passwordResetSecret = null)
        {
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
        }
    }
}
