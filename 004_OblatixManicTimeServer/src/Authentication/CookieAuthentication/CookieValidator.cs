/*
 * Checks each cookie-authenticated principal against the cached user, and turns cookie redirects
 * into plain status codes.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;

namespace Oblatix.ManicTime.Server.Authentication.CookieAuthentication
{
    public class CookieValidator
    {
        private readonly UserCache _userCache;

        public CookieValidator(UserCache userCache)
        {
            _userCache = userCache;
        }

        public async Task ValidateAsync(CookieValidatePrincipalContext context)
        {
            var user = _userCache.GetByUserKey(context.Principal?.FindFirst(ClaimTypes.NameIdentifier)?.Value);
            var cookieSecret = context.Principal?.FindFirst(ClaimTypes.Hash)?.Value;
            // The principal passes only when the user exists, has a CookieSecret and no
            // LockSecret, and the Hash claim equals CookieSecret.FromBase64().
            if (user?.CookieSecret != null && user.LockSecret == null && user.CookieSecret.FromBase64() == cookieSecret)
            {
                return;
            }

            // Rejecting drops the principal for this request, and signing out of the cookie scheme
            // also clears its cookie.
            context.RejectPrincipal();
            await context.HttpContext.SignOutAsync(ServerAuthenticationSchemes.Cookies);
        }

        public Task RedirectToLoginAsync(RedirectContext<CookieAuthenticationOptions> context)
        {
            // Answers with a 401 status instead of redirecting to a login page.
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return Task.CompletedTask;
        }

        public Task RedirectToAccessDeniedAsync(RedirectContext<CookieAuthenticationOptions> context)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        }
    }
}
