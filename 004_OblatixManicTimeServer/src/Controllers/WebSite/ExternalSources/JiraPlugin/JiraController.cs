/*
 * Serves the authorized ui-api/jira endpoints that the administration UI uses to connect Jira,
 * edit which projects and issue statuses to show, and disconnect. The callback trades an
 * authorization code for credentials and redirects the browser to the settings page or the error
 * page. Reading settings first ensures authentication, then merges the stored Jira settings with
 * the live projects and issue statuses from the data provider and turns the result into a
 * connection form. Saving and disconnecting both take an updater from the global app settings,
 * change it, then commit it.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models;
    using Oblatix.ManicTime.Server.Host;
    using Oblatix.ManicTime.Server.Plugins.Connections;
    using Oblatix.ManicTime.Server.Plugins.Connections.Forms;
    using Oblatix.ManicTime.Shared;
    using Oblatix.ManicTime.Shared.AppSettings;

    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.FileProviders;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// The attribute sits on the class, so every action requires an authenticated user, the OAuth
    /// callback included.
    /// </summary>
    [Authorize]
    [Route("ui-api/jira")]
    public class JiraController : Controller
    {
        private readonly GlobalAppSettings _globalAppSettings;

        private readonly JiraAuthentication _authentication;

        private readonly RequestStore _requestStore;

        private readonly JiraDataProvider _jiraDataProvider;

        private readonly ILogger<JiraController> _logger;

        public JiraController(
            GlobalAppSettings globalAppSettings,
            JiraAuthentication authentication,
            RequestStore requestStore,
            JiraDataProvider jiraDataProvider,
            ILogger<JiraController> logger)
        {
            _globalAppSettings = globalAppSettings;
            _authentication = authentication;
            _requestStore = requestStore;
            _jiraDataProvider = jiraDataProvider;
            _logger = logger;
        }

        [HttpGet]
        [Route("callback")]
        public async Task<object> GetAuthCallback(string code, CancellationToken cancellationToken)
        {
            try
            {
                // A true result sends the user to the settings page and false to the error page.
                var fromCodeResponse = await _authentication.GetCredentialsFromCodeAsync(code).ConfigureAwait(false);

                if (fromCodeResponse)
                {
                    return Redirect("~/private/administration/myPlugins/jira/settings");
                }

                return Redirect("~/private/administration/myPlugins/error/Jira");
            }
            catch (Exception ex)
            {
                // Any exception is logged and ends in the same error redirect as a false result,
                // so the browser always gets a redirect.
                _logger.LogError(ex, "Jira authorization failed.");

                return Redirect("~/private/administration/myPlugins/error/Jira");
            }
        }

        /// <summary>
        /// Shares the "settings" route with SaveSettingsData, and the HTTP verb picks the action.
        /// The response is the whole settings form, not only the projects.
        /// </summary>
        [HttpGet]
        [Route("settings")]
        public async Task<ConnectionForm> GetProjects()
        {
            var settings = await GetSettingsFromAllSources().ConfigureAwait(false);

            return CreateFormFromSettings(settings);
        }

        [HttpGet]
        [Route("savedjirasettings")]
        public JiraSettingsDto GetSavedSettingsData()
        {
            // Returns the stored settings unchanged, with no call to Jira. This can be null when
            // nothing has been saved yet, which is why GetSettingsFromAllSources falls back to a
            // new object.
            return _globalAppSettings.GetSnapshot().GetJiraSettings();
        }

        [HttpPost]
        [Route("settings")]
        public async Task SaveSettingsData([FromBody] JiraSettingsDto settings, CancellationToken cancellationToken)
        {
            using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

            updater.SetJiraSettings(settings);
            // The commit gets CancellationToken.None, so once the updater is obtained, an aborted
            // request no longer cancels the write. The using declaration disposes the updater
            // after the commit.
            await updater.CommitAsync(CancellationToken.None);
        }

        [HttpPost]
        [Route("disconnect")]
        public async Task DeleteData(CancellationToken cancellationToken)
        {
            using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

            // Same updater-then-commit order as saving, but it removes the Jira entry instead of
            // replacing it.
            updater.DeleteJira();

            await updater.CommitAsync(CancellationToken.None);
        }

        /// <summary>
        /// Builds two radio and multi-select pairs, and each multi-select names its radio field.
        /// The radios always start on "All" (value true). Project selections come from each
        /// project's IsSelected flag. Issue selections are every status Id in the stored snapshot,
        /// not the merged list. For example, stored statuses 1 and 2 plus a new live status 3 give
        /// options 1, 2 and 3 with 1 and 2 selected; with nothing stored, nothing is selected.
        /// </summary>
        private ConnectionForm CreateFormFromSettings(JiraSettingsDto settings)
        {
            return new ConnectionForm(
                header: "Settings",
                footer: null,
                fields: new ConnectionField[]
                    {
                        new ConnectionRadio(
                            "ShowProjects",
                            "Show projects",
                            options: new[]
                                {
                                    new ConnectionOption("All", true),new ConnectionOption("Custom", false)

                                },
                            value: true),
                        new ConnectionMultiSelect(
                                                "ProjectList",
                                                "Project list",
                                                "ShowProjects",
                                                false,
                                                settings.Projects.Select(project =>
                                                            new ConnectionOption(project.ProjectName, project.Id))
                                                                .ToArray(),
                                                                settings.Projects.Where(project => project.IsSelected).Select(project => project.Id).ToArray()),
                        new ConnectionRadio(
                            "ShowIssues",
                            "Show issues",
                            options: new[]
                                        {
                                            new ConnectionOption("All", true),
                                            new ConnectionOption("Custom", false)
                                        },
                            value: true),
                        new ConnectionMultiSelect(
                                        "IssueList",
                                        "Issue list",
                                        "ShowIssues",
                                        false,
                                        settings.IssueStatuses.Select(status => new ConnectionOption(status.StatusName, status.Id)).ToArray(),
                                        _globalAppSettings.GetSnapshot().GetJiraSettings()?.IssueStatuses?.Select(status => status.Id).ToArray() ?? Array.Empty<string>())
                    });
        }

        private async Task<JiraSettingsDto> GetSettingsFromAllSources()
        {
            // Authentication runs before the credentials are read, because their access token and
            // cloud Id drive both provider calls.
            await _authentication.EnsureAuthenticatedAsync().ConfigureAwait(false);
            var snap = _globalAppSettings.GetSnapshot();

            // A fresh object stands in when nothing is saved, so the merge below always has a
            // target.
            var settings = snap.GetJiraSettings()
                           ?? new JiraSettingsDto();

            var credentials = snap.GetJiraCredentials();

            var projects = await _jiraDataProvider.GetJiraProjectsAsync(credentials.AccessToken,credentials.CloudId).ConfigureAwait(false);

            var projectsDto = projects.Select(project => new JiraProjectDto { Id = project.Id, Key = project.Key, ProjectName = project.Name }).ToArray();

            var issueStatuses = await _jiraDataProvider.GetJiraIssueStatusesAsync(credentials.AccessToken, credentials.CloudId).ConfigureAwait(false);
            var issueStatusesDto = issueStatuses.Select(status => new JiraIssueStatusesDto { Id = status.Id, StatusName = status.Name });

            // Existing entries are kept as they are, saved selections included. Only live items
            // whose Id is not already present are appended. Items that Jira no longer returns stay
            // in the list.
            if (settings.IssueStatuses != null)
            {
                settings.IssueStatuses.AddRange(issueStatusesDto.Where(status => !settings.IssueStatuses.Any(existing => existing.Id == status.Id)));
            }
            else
            {
                settings.IssueStatuses = issueStatusesDto.ToArray();
            }

            // Same merge by Id. For example, stored projects A and B plus live projects B and C
            // give A, B, C, and B keeps its stored IsSelected.
            if (settings.Projects != null)
            {
                settings.Projects.AddRange(projectsDto.Where(project => !settings.Projects.Any(existing => existing.Id == project.Id)));
            }
            else
            {
                settings.Projects = projectsDto.ToArray();
            }

            return settings;
        }
    }
}
