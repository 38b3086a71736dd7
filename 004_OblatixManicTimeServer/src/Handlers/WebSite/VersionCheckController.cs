/*
 * Tells the web UI which version is running, which newer release the background checker knows of,
 * and whether the caller may edit settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LatestVersionChecks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

[Route("ui-api/versionCheck")]
public class VersionCheckController : Controller
{
    private readonly LatestVersionChecker _latestVersionChecker;
    private readonly IAuthorizer _authorizer;

    public VersionCheckController(LatestVersionChecker latestVersionChecker, IAuthorizer authorizer)
    {
        _latestVersionChecker = latestVersionChecker;
        _authorizer = authorizer;
    }

    [HttpGet]
    [Route("")]
    [Authorize]
    public async Task<object> Get(CancellationToken cancellationToken)
    {
        var currentVersion = SystemInfo.Current.ApplicationVersionString;
        // LatestVersion is null when the checker has no value, the newer version's string when it
        // is greater, and otherwise the current version string; running 5.0 with a checked 5.1
        // gives "5.1", while a checked 4.9 gives the current string.
        string latestVersion = currentVersion;

        if (_latestVersionChecker.LatestVersion is null)
        {
            latestVersion = null;
        }
        else if (_latestVersionChecker.LatestVersion > SystemInfo.Current.ApplicationVersion)
        {
            latestVersion = _latestVersionChecker.LatestVersion.ToString();
        }

        // IsAdmin is true only when EditSettings is among the caller's authorized operations.
        IEnumerable<Operation> authorizedOperations = await _authorizer.GetAuthorizedOperationsAsync(cancellationToken);
        return new VersionInfo()
            {
                CurrentVersion = currentVersion,
                LatestVersion = latestVersion,
                IsAdmin = authorizedOperations.Any(a => a == Security.Operation.EditSettings)
            };
    }
}

public class VersionInfo
{
    public string CurrentVersion { get; set; }
    public string LatestVersion { get; set; }
    public bool IsAdmin { get; set; }
}
