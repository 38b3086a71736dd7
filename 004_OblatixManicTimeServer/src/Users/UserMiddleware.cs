/*
 * Resolves the user behind each HTTP request and stores it in RequestStore before calling the next
 * middleware. In test mode a Test-User header can supply the user. Otherwise the authenticated
 * identity becomes a ManicTime or Windows user source, depending on the configured authentication
 * type. The user is read from UserCache by key; only on a miss is the user service asked to find
 * or create it, and duplicate usernames are renamed after a creation. A settings subscription
 * keeps a flag that decides whether the username is echoed in a response header.
 */
namespace Oblatix.ManicTime.Server.Users;

using System;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

public class UserMiddleware {
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly RequestDelegate _next;
    private readonly ServerStartupArguments _startupArguments;
    /// <summary>
    /// Set from the global settings at construction and on every change notification, then read on
    /// each request.
    /// </summary>
    private bool _returnUserInResponse;

    public UserMiddleware(RequestDelegate next, ServerStartupArguments startupArguments, IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings appSettings) {
        _next = next;
        _startupArguments = startupArguments;
        _appSettingsSnapshot = appSettingsSnapshot;

        appSettings.Subscribe(OnAppSettingsChanged);
        // Applies the current settings once, so the flag holds the configured value before any
        // change arrives.
        OnAppSettingsChanged(appSettings.GetSnapshotForGlobalScope());
    }

    public async Task Invoke(HttpContext context, RequestStore requestStore, IWindowsUserFinder windowsUserFinder, IUserService userService, UserCache userCache) {
        try {
            await GetOrCreateUser(context, requestStore, windowsUserFinder, userService, userCache);
        } catch (Exception e) {
            ApplicationLog.WriteError(e);
            // Rethrowing stops the pipeline here, so the next delegate is never called for a
            // request whose user lookup failed.
            throw;
        }

        await _next(context);
    }

    private async Task GetOrCreateUser(HttpContext context, RequestStore requestStore, IWindowsUserFinder windowsUserFinder, IUserService userService, UserCache userCache) {
        IUserSource userSource = null;
        if (_startupArguments.TestMode) {
            userSource = TestUser.CreateFromWebRequestHeaderValue(context.Request.Headers["Test-User"]);
        }

        // Falls back to the identity when not in test mode or when the header produced no user
        // source.
        userSource ??= GetUserSourceFromIdentity(context.User.Identity, windowsUserFinder);

        if (userSource != null) {
            requestStore.User = userCache.GetByUserKey(userSource.UserKey);
            if (requestStore.User == null) {
                // Not fast path. We need to query db
                var result = await userService.GetOrCreateUserAsync(userSource, CancellationToken.None);
                requestStore.User = result.ServerUser;

                // Usernames for users are not equal.
                // All usernames should be unique.
                // User renamed?
                if (!result.ExistingUserFound) {
                    await userService.RenameDuplicateUsernamesAsync(CancellationToken.None);
                }
            }

            if (_returnUserInResponse && !context.Response.HasStarted) {
                context.Response.Headers.Add("ManicTime-Auth-Username", requestStore.User.Username);
            }
        }
    }

    private IUserSource GetUserSourceFromIdentity(IIdentity identity, IWindowsUserFinder windowsUserFinder) {
        // A null or unauthenticated identity gives no user source, so requestStore.User is left
        // unset and no header is added.
        if (!(identity?.IsAuthenticated ?? false)) {
            return null;
        }

        var authenticationType = _appSettingsSnapshot.AuthenticationType();

        IUserSource userSource;

        if (authenticationType == "ManicTime") {
            userSource = ManicTimeUser.Create((System.Security.Claims.ClaimsIdentity)identity);
        } else {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                throw new InvalidOperationException($"Authentication type '{authenticationType}' is supported only on {nameof(OSPlatform.Windows)}");
            }

            userSource = WindowsUser.Create((WindowsIdentity)identity, windowsUserFinder.GetDisplayNameAsync);
        }

        return userSource;
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot appSettings) {
        _returnUserInResponse = appSettings.Get<bool>("diagnostics.returnUserInHttpResponse");
    }
}
