using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly PasswordHasher _passwordHasher;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly TenantScopeFactory _tenantScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;

    public UserService(
        IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        IWindowsUserFinder windowsUserFinder,
        PasswordHasher passwordHasher,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        TenantScopeFactory tenantScopeFactory,
        IMultitenancySettings multitenancySettings,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        ITimelineService timelineService,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _windowsUserFinder = windowsUserFinder;
        _passwordHasher = passwordHasher;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _tenantScopeFactory = tenantScopeFactory;
        _multitenancySettings = multitenancySettings;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _timelineService = timelineService;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
    }

    public bool CanEditUsers => true;

    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
}
