using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.Authentication;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.UserAccount;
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
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly TenantScopeFactory _tenantScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;

    public UserService(
        IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        TenantScopeFactory tenantScopeFactory,
        IMultitenancySettings multitenancySettings)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _tenantScopeFactory = tenantScopeFactory;
        _multitenancySettings = multitenancySettings;
    }

    public bool CanEditUsers => true;

    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        foreach (var leaveType in await _leaveTypeDatabase.GetByUserAsync(userId, cancellationToken))
            await _leaveService.DeleteLeaveTypeAsync(leaveType.Id, cancellationToken);

        await _userDatabase.DeleteAsync(userId, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        await _serverRoleDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
        await _teamDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
        await _leaveService.RemoveAllDeletedUserReferencesAsync(cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(
        IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        foreach (var user in users)
        {
            var adUser = _windowsUserFinder.FindByUsername(user.Username);

            if (adUser == null)
            {
                continue;
            }

            var firstname = adUser.FirstName.Trim();
            var lastname = adUser.LastName.Trim();

            var newEmail = string.IsNullOrWhiteSpace(adUser.EmailAddress) ? user.Email : adUser.EmailAddress;

            var newFullname = string.IsNullOrWhiteSpace(adUser.FullName) ? user.FullName : adUser.FullName!.Trim();

            var newDisplayName = _multitenancySettings.Enabled
                ? newFullname
                : await GetDisplayNameAsync(
                    user.Username,
                    newFullname,
                    newEmail,
                    firstname,
                    lastname,
                    cancellationToken);

            var newDescription = string.IsNullOrWhiteSpace(adUser.Description)
                ? user.Description
                : adUser.Description!.Trim();

            var newUser = user.With(
                g => g.FirstName = firstname);

            newUser = newUser.With(
                g => g.LastName = lastname);

            newUser = newUser.With(
                g => g.Email = newEmail);

            newUser = newUser.With(
                g => g.FullName = newFullname);

            newUser = newUser.With(
                g => g.DisplayName = newDisplayName);

            newUser = newUser.With(
                g => g.Description = newDescription);

            await _userDatabase.UpdateAsync(newUser, cancellationToken);
        }
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(
        CancellationToken cancellationToken)
    {
        var allUsers = await _userDatabase.GetAllAsync(cancellationToken);

        for (var i = 0; i < allUsers.Count; i++)
        {
            var user = allUsers[i];

            for (var j = i + 1; j < allUsers.Count; j++)
            {
                var otherUser = allUsers[j];

                if (user.Username.Equals(
                        otherUser.Username,
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    await RenameDuplicateUserAsync(otherUser, cancellationToken);
                }
            }
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var result = new List<ServerUser>();

        foreach (var userSource in userSources)
        {
            var getOrCreateResult = await GetOrCreateUserAsync(userSource, cancellationToken);

            if (!getOrCreateResult.HasValue)
                continue;
            
            result.Add(getOrCreateResult.User!);
        }

        return result.ToArray();
    }
    
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var resultUser = await GetAsync(userSource, cancellationToken);

        if (resultUser != null)
            return new GetOrCreateUserResult(resultUser);

        var username = userSource.Username ?? userSource.Email?.ToString();

        switch (username)
        {
            case null:
                return new GetOrCreateUserResult("Username or email is required");
            case "admin":
                return new GetOrCreateUserResult("Administrator user already exists");

        }

        // Prevent race condition       
        using var @lock = await _getOrCreateUserLock.UseAsync(username, cancellationToken);

        resultUser = await GetAsync(userSource, cancellationToken);

        if (resultUser != null)
            return new GetOrCreateUserResult(resultUser);

        userSource.AutomaticallyCreatedFromActiveDirectory ??= _windowsUserFinder.FindByUsername(username) != null;

        return await CreateUserAsync(userSource, cancellationToken);
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var user = userSource.Username != null
            ? await _userDatabase.GetByUsernameAsync(
                _multitenancySettings.NormalizeUsername(userSource.Username), cancellationToken)
            : userSource.Email != null
                ? await _userDatabase.GetByEmailIncludePasswordAsync(
                    _multitenancySettings.NormalizeEmail(userSource.Email), cancellationToken)
                : null;

        return user;
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var username = user.Username ?? user.Email!.Value.ToString();

        var password = user.Password != null
            ? await _passwordHasher.HashPasswordAsync(user.Password, cancellationToken)
            : null;

        var adUser = user.AutomaticallyCreatedFromActiveDirectory != true
            ? null
            : _windowsUserFinder.FindByUsername(username);

        var firstName = user.FirstName != null 
            ? user.FirstName.Trim() 
            : adUser?.FirstName.Trim() ?? string.Empty;

        var lastName = user.LastName != null
            ? user.LastName.Trim()
            : adUser?.LastName.Trim() ?? string.Empty;

        var email = user.Email != null
            ? _multitenancySettings.NormalizeEmailAddress(user.Email.Value)
            : adUser?.EmailAddress == null
                ? null
                : new EmailAddressAndDefaultDomain(adUser.EmailAddress);

        var description = user.Description != null
            ? user.Description.Trim()
            : adUser?.Description?.Trim();

        string getUniqueUsername()
        {
            var random = Random.Shared.Next(10000, 100000);
            
            return $"{username}_{random}";
        }

        if (_multitenancySettings.NormalizeUsername(username).ToLower() == "admin")
            username = getUniqueUsername();
        
        var newUser = new ServerUser(
            Id: default,
            _multitenancySettings.NormalizeUsername(username),
            email,
            password,
            FirstName: firstName,
            LastName: lastName,
            Description: description,
            SettingsJson: "{}",
            WindowsAccountName: user.WindowsAccountName,
            FullName: user.FullName,
            PreferredLanguageCode: default,
            user.CreatedUtc ?? DateTime.UtcNow,
            LastLoginUtc: default,
            Disabled: false,
            Deleted: false,
            LockedUtc: null,
            ExternalId: user.ExternalId,
            PasswordLastChangedUtc: null,
            PasswordHistory: password != null ? [password.Value] : [],
            UseActiveDirectoryCredientalsUntil: user.UseActiveDirectoryCredientalsUntil,
            Locked: false);

        newUser = await _userDatabase.CreateAsync(newUser, cancellationToken);

        _screenshotsDiagnosticsService.HandleUserCreatedAsync(newUser.Id, cancellationToken);

        return newUser;
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var updatedUser = (await GetAsync(user, cancellationToken))!;

        updatedUser = updatedUser.With(m =>
        {
            m.LockedUtc = null;
            m.Locked = false;
            m.FailedLoginAttempts = 0;
            m.ResetPasswordToken = null;
            m.ResetPasswordTokenValidUntilUtc = null;
            m.ResetPasswordAttempts = 0;
        });

        await _userDatabase.UpdateAsync(updatedUser, cancellationToken);

        return updatedUser;
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var updatedUser = (await GetAsync(user, cancellationToken))!;

        updatedUser = updatedUser.With(m =>
        {
            m.Locked = true;
            m.LockedUtc = null;
        });

        await _userDatabase.UpdateAsync(updatedUser, cancellationToken);

        return updatedUser;
    }
}
