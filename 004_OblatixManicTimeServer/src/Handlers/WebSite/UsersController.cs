/*
 * Serves the web UI's user-administration endpoints under ui-api/users: listing users with their
 * teams and server roles, refreshing names from Active Directory, renaming, deleting, creating,
 * locking for a password reset, sending activation mail, looking up by username, listing roles and
 * changing email. Every action requires an authenticated caller. Most mutating actions first
 * return quietly when the caller is authorized for ModifyNotAllowed or the user service reports
 * that user editing is off, and only then assert EditTeams before touching data. Results are
 * shaped into UsersHandler_UserModel, which marks the row belonging to the requesting user.
 * Settings are read through a fresh snapshot on each request.
 */
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users.Caching;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.Authorization;
using Security = System.Security;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

[Route("ui-api/users")]
public class UsersController : Controller
{
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly IUserService _userService;
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly IAuthorizer _authorizer;
    private readonly TokenGenerator _tokenGenerator;
    private readonly UserCache _userCache;
    private readonly Mailer _mailer;
    private readonly MailUrlBuilder _mailUrlBuilder;
    /// <summary>
    /// Supplies the current caller, whose id every returned user model is compared against to set
    /// IsCurrentUser.
    /// </summary>
    private readonly RequestStore _requestStore;
    private readonly GlobalAppSettings _globalAppSettings;

    public UsersController(ServerRoleDatabase serverRoleDatabase, IUserService userService, IUserDatabase userDatabase, TeamDatabase teamDatabase, IAuthorizer authorizer, TokenGenerator tokenGenerator, UserCache userCache, Mailer mailer, MailUrlBuilder mailUrlBuilder, RequestStore requestStore, GlobalAppSettings globalAppSettings)
    {
        _serverRoleDatabase = serverRoleDatabase;
        _userService = userService;
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
        _authorizer = authorizer;
        _tokenGenerator = tokenGenerator;
        _userCache = userCache;
        _mailer = mailer;
        _mailUrlBuilder = mailUrlBuilder;
        _requestStore = requestStore;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet("")]
    [Authorize]
    public async Task<object> Get()
    {
        await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

        // Builds a lookup keyed by user id with deleted users left out. The list view carries no
        // activation link, and Roles and Teams start empty and are filled by the two loops below.
        var users = (await _userDatabase.GetAllUsersAsync()).Where(a => !a.Deleted).ToDictionary(a => a.UserId, a => new UsersHandler_UserModel(a.UserId, a.Username, a.DisplayName, null, a.ActiveStatus, a.UserType, a.MailError, _requestStore.User.UserId));
            
        var teams = await _teamDatabase.GetAllAsync();
        // Each team name is added at most once per user, even if that user appears twice in one
        // team's member list; for example, a user in teams A and B ends with Teams [A, B].
        foreach (Team t in teams)
        {
            foreach (TeamMember tm in t.Members)
            {
                if (users[tm.UserId].Teams.Contains(t.Name) == false)
                {
                    users[tm.UserId].Teams.Add(t.Name);
                }
            }
        }

        var rolesForUsers = await _serverRoleDatabase.GetServerRoleMembersAsync();
        foreach (var ur in rolesForUsers)
        {
            // Role ids from the membership rows are turned into display names through
            // ServerRole.Get, so a user holding two roles gets both names, in row order.
            users[ur.MemberId].Roles.Add(ServerRole.Get(ur.ResourceRoleKey.RoleId).Name);
        }

        return users.Values.ToArray();
    }

    [HttpPost("refreshAllNamesFromAd")]
    [Authorize]
    public async Task RefreshAllNamesFromAd()
    {
        // A caller authorized for ModifyNotAllowed gets a silent no-op. Because this check comes
        // before the EditTeams assertion, such a caller returns without an exception.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
        {
            return;
        }
            
        await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);
            
        // Only users whose type equals "Windows" in any letter case are passed on. Deleted users
        // are not filtered out here, unlike in Get.
        var users = (await _userDatabase.GetAllUsersAsync()).Where(a=>a.UserType.EqualsIgnoringCase("Windows"));
            
        await _userService.UpdateNamesFromActiveDirectoryAsync(users);
    }
        
    [HttpPost("refreshSingleNameFromAd")]
    [Authorize]
    public async Task RefreshSingleNameFromAd(int userId)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
        {
            return;
        }
            
        await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);
            
        // An unknown id or a non-Windows user yields an empty sequence, which is still handed to
        // the update call.
        var users = (await _userDatabase.GetUsersAsync(CancellationToken.None, userId)).Where(a=>a.UserType.EqualsIgnoringCase("Windows"));

        await _userService.UpdateNamesFromActiveDirectoryAsync(users);
    }

    [HttpPost("renameUser")]
    [Authorize]
    public async Task RenameUser(int userId, string name)
    {
        // Also does nothing when the user service reports that users cannot be edited.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed) || !_userService.CanEditUsers)
        {
            return;
        }
            
        await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

        // An unknown id gives null, and nothing is saved.
        var user = (await _userDatabase.GetUsersAsync(CancellationToken.None, userId)).SingleOrDefault();
        if (user != null)
        {
            // Only the display name changes; username and user key are kept, and a null name is
            // stored as an empty string.
            await _userDatabase.SaveAsync(user.Update(user.Username, name ?? string.Empty, user.UserKey));
        }
    }
        
    [HttpPost("delete")]
    [Authorize]
    public async Task Delete(int userId)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed) || !_userService.CanEditUsers)
        {
            return;
        }
            
        await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);
        await _userService.DeleteAsync(userId);
    }

    [HttpPost("create")]
    [Authorize]
    public async Task<IActionResult> Create(string username, string name, int roleId)
    {
        // Every rejected request in this method returns an ObjectResult wrapping null, so the
        // response does not say which check failed.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed) || !_userService.CanEditUsers)
        {
            return new ObjectResult(null);
        }
            
        await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(name))
        {
            return new ObjectResult(null);
        }

        // roleId must match a visible role, so a hidden role's id is rejected the same way as an
        // id that does not exist.
        if (ServerRole.All.Where(a => a.IsVisible).All(a => a.ServerRoleId != roleId))
        {
            return new ObjectResult(null);
        }
            
        var defaultRoleId = _globalAppSettings.GetSnapshot().GetPermissionsDefaultServerRoleId();

        // The source carries a freshly generated token as its last argument, and its other
        // optional fields are null.
        var source = _userService.CreateUserSource(username, name, null, null, null, _tokenGenerator.Generate());

        // The source must pass ValidateEmail before anything is stored, so a failing request
        // creates no user.
        if (source.ValidateEmail() == false)
        {
            return new ObjectResult(null);
        }

        var user = await _userService.CreateUserAsync(source);

        // A membership row is written only when the chosen role differs from the default. With
        // default 3, roleId 3 writes nothing, while roleId 5 adds a server-level membership whose
        // resource id is empty.
        if (roleId != defaultRoleId)
        {
            await _serverRoleDatabase.AddMembersAsync(new ResourceRoleKey(new ResourceKey(ResourceType.Server, ""), roleId), CancellationToken.None, user.UserId);
        }
            
        var hex = user.LockSecret.LockSecretToHex();
            
        // The returned model includes a set-password URL built from the hex form of the new user's
        // lock secret.
        return new ObjectResult(new UsersHandler_UserModel(user.UserId, user.Username, user.DisplayName, _mailUrlBuilder.GetSetPasswordUrl(hex), user.ActiveStatus, user.UserType, user.MailError, _requestStore.User.UserId));
    }

    [HttpPost("sendActivationMail")]
    [Authorize]
    public async Task<IActionResult> SendActivationMail(int userId)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed) || !_userService.CanEditUsers)
        {
            return new ObjectResult(null);
        }
            
        await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

        // With no email settings this throws a SecurityException instead of returning a result.
        if (_globalAppSettings.GetSnapshot().GetEmail() == null)
        {
            throw new System.Security.SecurityException("Send activation mail was requested but mailing is disabled.");
        }
            
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(userId))).SingleOrDefault();
        // A user who is missing, marked deleted, or has no lock secret causes an exception, and no
        // mail is sent.
        if (user?.LockSecret == null)
        {
            throw new System.Security.SecurityException("Send activation mail was requested but user is not locked.");
        }

        var hex = user.LockSecret.LockSecretToHex();
            
        // ActiveStatus picks the mail: 1 sends the activation mail, 2 sends the password-reset
        // mail for a locked user, and any other value throws, so nothing is sent.
        switch (user.ActiveStatus)
        {
            case 1:
                await _mailer.SendActivationMailAsync(user.UserId, user.Username, hex);
                break;
            case 2:
                await _mailer.SendPasswordResetMailForLockedUserAsync(user.UserId, user.Username, hex);
                break;
            default:
                throw new System.Security.SecurityException("Send activation mail was requested but user has invalid status.");
        }

        return new StatusCodeResult(200);
    }

    [HttpGet("getByUsername")]
    [Authorize]
    public async Task<IActionResult> GetByUsername(string username)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
        {
            return new ObjectResult(null);
        }
            
        await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

        if (string.IsNullOrEmpty(username))
        {
            return new ObjectResult(null);
        }

        // Looks the user up through a source that holds only the username; every other field is
        // null.
        ServerUser? user = await _userService.GetAsync(_userService.CreateUserSource(username, null, null, null, null, null));

        if (user == null)
        {
            return new ObjectResult(null);
        }

        // The activation link is included only when the user has a non-empty lock secret.
        return new ObjectResult(new UsersHandler_UserModel(user.UserId, user.Username, user.DisplayName, string.IsNullOrEmpty(user.LockSecret) ? null : _mailUrlBuilder.GetSetPasswordUrl(user.LockSecret.LockSecretToHex()), user.ActiveStatus, user.UserType, user.MailError, _requestStore.User.UserId));
    }

    [HttpGet("getRoles")]
    [Authorize]
    public async Task<object> GetRoles()
    {
        await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

        // Marks the default role. For example, if the default id is 3 and role 3 is named "Admin",
        // it is listed as "Admin (default)" with IsDefault true, while the other roles get
        // IsDefault null.
        var defaultRoleId = _globalAppSettings.GetSnapshot().GetPermissionsDefaultServerRoleId();

        return ServerRole.All.Where(a => a.IsVisible).Select(a => new RoleModel
        {
            RoleId = a.ServerRoleId.ToString(),
            Name = a.ServerRoleId == defaultRoleId ? a.Name + " (default)" : a.Name,
            IsDefault = a.ServerRoleId == defaultRoleId ? true : null,
            Users = null
        }).ToArray();
    }

    [HttpPost("resetpassword")]
    [Authorize]
    public async Task<IActionResult> ResetPassword(int userId)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed) || !_userService.CanEditUsers)
        {
            return new ObjectResult(null);
        }

        await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

        // Reads the user from the cache rather than the database; an unknown id returns null.
        var user = _userCache.Get(userId);
        if (user == null)
        {
            return new ObjectResult(null);
        }

        var lockSecret = _tokenGenerator.Generate();
        // Locks the user under a newly generated secret. If LockUserAsync returns null, the action
        // returns an ObjectResult wrapping null.
        ServerUser? lockedUser = await _userService.LockUserAsync(new ManicTimeUser(user.Username, user.DisplayName, lockSecret));

        if(lockedUser == null)
        {
            return new ObjectResult(null);
        }

        // The link is built from the generated lockSecret as it is, without the LockSecretToHex
        // conversion used in Create and GetByUsername.
        return new ObjectResult(new UsersHandler_UserModel(lockedUser.UserId, lockedUser.Username, lockedUser.DisplayName, _mailUrlBuilder.GetSetPasswordUrl(lockSecret), lockedUser.ActiveStatus, lockedUser.UserType, lockedUser.MailError, _requestStore.User.UserId));
    }

    [HttpPost("changeEmail")]
    [Authorize]
    public async Task<IActionResult> ChangeUserEmail(int userId, string? email, CancellationToken cancellationToken)
    {
        var settings = _globalAppSettings.GetSnapshot();

        // Returns 403 unless AuthenticationType() returns exactly the string compared here, and
        // always returns 403 while demo mode is on.
        if (settings.AuthenticationType() != "ManicTime" || settings.DemoEnabled())
        {
            return new StatusCodeResult(403);
        }
            
        // This action requires EditServerRoles rather than EditTeams, and it has no
        // ModifyNotAllowed or CanEditUsers check.
        await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles);

        await _userService.ChangeUserEmailAsync(userId, email, cancellationToken);

        return new StatusCodeResult(200);
    }
}

/// <summary>
/// Plain data holder pairing a group id with an optional title.
/// </summary>
public class UsersHandler_GroupModel
{
    public int GroupId { get; set; }
    public string? Title { get; set; }
}
    
/// <summary>
/// Plain data holder pairing a role id with an optional title.
/// </summary>
public class UsersHandler_RoleModel
{
    public int RoleId { get; set; }
    public string? Title { get; set; }
}

/// <summary>
/// One row of user data returned to the UI. Identity fields and ActivationLink are set only in the
/// constructor, while Roles and Teams are mutable lists that Get fills in after construction.
/// </summary>
public class UsersHandler_UserModel
{
    public string Username { get; private set; }
    public string? DisplayName { get; private set; }
    public int UserId { get; private set; }
    public string? ActivationLink { get; private set; }
    public List<string> Roles { get; set; }
    public List<string> Teams { get; set; }
    public int? ActiveStatus { get; set; }
    public string UserType { get; set; }
    public bool HasMailError { get; set; }
    public bool IsCurrentUser { get; set; }

    public UsersHandler_UserModel(int userId, string username, string? displayName, string? activationLink, int? activeStatus, string userType, string? mailError, int currentUserId)
    {
        this.UserId = userId;
        this.DisplayName = displayName;
        this.Username = username;
        this.Roles = new List<string>();
        this.Teams = new List<string>();
        this.ActivationLink = activationLink;
        this.ActiveStatus = activeStatus;
        this.UserType = userType;
        // Any non-null mail error sets the flag, including an empty string.
        this.HasMailError = mailError != null;
        // For example, a row with userId 7 returned to a caller whose id is 7 has IsCurrentUser
        // true.
        this.IsCurrentUser = userId == currentUserId;
    }
}
