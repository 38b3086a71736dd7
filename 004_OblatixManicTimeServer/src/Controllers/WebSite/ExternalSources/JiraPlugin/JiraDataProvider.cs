/*
 * Wraps a Jira HTTP client to list projects, issue statuses, issue counts and issues for given
 * keys. Projects are fetched first, then each one's browse permission is checked in its own
 * request and written onto the project. Issue queries are built as JQL: each supplied filter
 * becomes one chunk, chunks are joined with "and", and newest-created-first ordering is always
 * appended. Loading by keys adds key-only placeholder issues for requested keys that Jira does not
 * return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin
{
    public class JiraDataProvider
    {
        private const string BrowseProjectsPermission = "BROWSE_PROJECTS";

        private readonly JiraHttpClient _httpClient;

        public JiraDataProvider(JiraHttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<List<Project>> GetJiraProjectsAsync(string accessToken, string cloudId)
        {
            var allProjects = await _httpClient.GetAllProjectsAsync(accessToken, cloudId).ConfigureAwait(false);

            // Permissions are checked one project at a time, awaiting each request before the
            // next, and the result is stored on the same project objects that are returned.
            foreach (var project in allProjects)
            {
                var isBrowsable = await IsProjectBrowsable(accessToken, cloudId, project.Key).ConfigureAwait(false);

                project.CanBrowse = isBrowsable;
            }

            return allProjects;
        }

        /// <summary>
        /// Any exception is logged and counted as not browsable, so one failing project does not
        /// abort the whole listing.
        /// </summary>
        private async Task<bool> IsProjectBrowsable(string accessToken, string cloudId, string projectKey)
        {
            try
            {
                var permissions = await _httpClient.GetMyPermissionsForProjectAsync(projectKey, BrowseProjectsPermission, accessToken, cloudId).ConfigureAwait(false);

                // A response without a BROWSE_PROJECTS entry is treated as no permission.
                if (permissions.TryGetValue(BrowseProjectsPermission, out var browseProjectsPermission))
                {
                    return browseProjectsPermission.HavePermission;
                }

                return false;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return false;
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added before a quote
        /// is not doubled again: a'b becomes a\'b and a\b becomes a\\b. Null stays null.
        /// </summary>
        private static string EscapeJqlString(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private string BuildJiraQuery(JiraProjectDto[] checkedProjects, JiraIssueStatusesDto[] checkedIssueStatuses, IssuesAssignedOptions issuesAssignedOption, string[] issueKeys, bool checkCanLogWork, string username)
        {
            var queryChunks = new List<string>();

            if (checkedProjects != null && checkedProjects.Any())
            {
                // Keys A and B produce project in ('A', 'B').
                var query = $"project in ({checkedProjects.Select(cp => $"'{EscapeJqlString(cp.Key)}'").Aggregate((current, next) => current + ", " + next)})";

                queryChunks.Add(query);
            }

            if (checkedIssueStatuses != null && checkedIssueStatuses.Any())
            {
                // Status ids are joined without quotes, so ids 1 and 3 produce status in (1, 3).
                var query = $"status in ({checkedIssueStatuses.Select(status => status.Id).Aggregate((current, next) => current + ", " + next)})";

                queryChunks.Add(query);
            }

            if (issuesAssignedOption == IssuesAssignedOptions.ToMe)
            {
                var query = $"assignee = '{EscapeJqlString(username)}'";

                queryChunks.Add(query);
            }

            // Keys are lowercased and deduplicated, so ABC-1 and abc-1 produce a single entry.
            var issueKeysToFind = issueKeys?.Select(key => key.ToLowerInvariant()).Distinct().ToList() ?? new List<string>();
            if (issueKeysToFind.Any())
            {
                var query = $"issue in ({issueKeysToFind.Select(key => $"'{EscapeJqlString(key)}'").Aggregate((current, next) => current + ", " + next)})";

                queryChunks.Add(query);
            }

            if (checkCanLogWork)
                queryChunks.Add("project in (projectsWhereUserHasPermission('Work on issues'))");

            // With no chunks the result is " ORDER BY createdDate DESC" with a leading space, so
            // there are no filters.
            var resultQuery = queryChunks.Any() ? queryChunks.Aggregate((current, next) => current + " and " + next) : string.Empty;

            return $"{resultQuery} ORDER BY createdDate DESC";
        }

        public async Task<List<IssueStatus>> GetJiraIssueStatusesAsync(string accessToken, string cloudId)
        {
            return await _httpClient.GetAllIssueStatusesAsync(accessToken, cloudId).ConfigureAwait(false);
        }

        public async Task<int> GetIssuesCountAsync(JiraProjectDto[] checkedProjects, JiraIssueStatusesDto[] checkedIssueStatuses, IssuesAssignedOptions issuesAssignedOption, string username, string accessToken, string cloudId)
        {
            if (!checkedProjects.Any())
                return 0;

            // The value is null when the statuses are null, so the != true test returns 0 for both
            // null and empty lists.
            var any = checkedIssueStatuses?.Any();
            if (any != true)
                return 0;

            var query = BuildJiraQuery(checkedProjects, checkedIssueStatuses, issuesAssignedOption, null, false, username);

            return await _httpClient.GetIssuesCountAsync(query, accessToken, cloudId).ConfigureAwait(false);
        }

        public async Task<List<Issue>> LoadIssuesByKeysAsync(int instanceId, string[] keys, IssuesAssignedOptions issuesAssignedOption, bool checkCanLogWork, string username, string accessToken, string cloudId)
        {
            if (!keys.Any())
                return new List<Issue>();

            // Only the assignee, key and work-permission filters apply here, with no project or
            // status filter.
            var search = BuildJiraQuery(null, null, issuesAssignedOption, keys, checkCanLogWork, username);

            var results = await _httpClient.GetIssuesAsync(search, accessToken, cloudId).ConfigureAwait(false);

            // Requested keys missing from the results, compared case-insensitively, are appended
            // once each as issues with only Key set.
            results.AddRange(keys.Except(results.Select(issue => issue.Key), StringComparer.OrdinalIgnoreCase).Select(key => new Issue { Key = key.ToString() }));

            return results;
        }
    }
}
