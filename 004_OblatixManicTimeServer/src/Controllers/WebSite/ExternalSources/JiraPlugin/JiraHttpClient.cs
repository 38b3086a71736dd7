/*
 * Calls the Jira Cloud REST API v3 for the site identified by a cloud id, and authorizes each
 * request with a bearer access token. GetAsync builds the URL, sends the request, throws on a
 * non-success status and deserializes the JSON body. The public methods wrap GetAsync for
 * projects, permissions, statuses and JQL searches, and GetIssuesAsync pages through search
 * results PageSize issues at a time.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin
{
    public class JiraHttpClient
    {
        private const int PageSize = 100;

        private readonly IHttpClientFactory _httpClientFactory;

        public JiraHttpClient(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public Task<List<Project>> GetAllProjectsAsync(string accessToken, string cloudId) =>
            GetAsync<List<Project>>("project", accessToken, cloudId);

        public async Task<Dictionary<string, UserPermission>> GetMyPermissionsForProjectAsync(string projectKey, string permissionKey, string accessToken, string cloudId)
        {
            var answer = await GetAsync<PermissionsAnswer>(
                $"mypermissions?projectKey={Uri.EscapeDataString(projectKey)}&permissions={Uri.EscapeDataString(permissionKey)}", accessToken, cloudId).ConfigureAwait(false);
            // A response without a permissions object gives an empty dictionary instead of null.
            return answer.Permissions ?? new Dictionary<string, UserPermission>();
        }

        public Task<List<IssueStatus>> GetAllIssueStatusesAsync(string accessToken, string cloudId) =>
            GetAsync<List<IssueStatus>>("status", accessToken, cloudId);

        /// <summary>
        /// Requests zero results, so no issues are fetched and only Total is read.
        /// </summary>
        public async Task<int> GetIssuesCountAsync(string jql, string accessToken, string cloudId) =>
            (await SearchAsync(jql, 0, 0, accessToken, cloudId).ConfigureAwait(false)).Total;

        public async Task<List<Issue>> GetIssuesAsync(string jql, string accessToken, string cloudId)
        {
            var issues = new List<Issue>();
            SearchAnswer page;
            do
            {
                // Each page starts at the number of issues gathered so far. For example, with
                // Total 250 and PageSize 100, the calls start at 0, 100 and 200.
                page = await SearchAsync(jql, issues.Count, PageSize, accessToken, cloudId).ConfigureAwait(false);
                issues.AddRange(page.Issues ?? new List<Issue>());
            }
            while (page.Issues is { Count: > 0 } && issues.Count < page.Total);

            return issues;
        }

        private Task<SearchAnswer> SearchAsync(string jql, int startAt, int maxResults, string accessToken, string cloudId) =>
            GetAsync<SearchAnswer>($"search?jql={Uri.EscapeDataString(jql)}&startAt={startAt}&maxResults={maxResults}&fields=key", accessToken, cloudId);

        private async Task<T> GetAsync<T>(string path, string accessToken, string cloudId)
        {
            // Creates a new client from the factory on each call and disposes it after the
            // response.
            using var client = _httpClientFactory.CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, $"https://api.atlassian.com/ex/jira/{cloudId}/rest/api/3/{path}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await client.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        }

        private class PermissionsAnswer
        {
            public Dictionary<string, UserPermission> Permissions { get; set; }
        }

        private class SearchAnswer
        {
            public int Total { get; set; }

            public List<Issue> Issues { get; set; }
        }
    }
}
