using System;
using System.Linq;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;

namespace Oblatix.ManicTime.Server.Authentication.OAuth
{
    /// <summary>
    /// Serves the password grant at the token path and authenticates later requests by the bearer
    /// token it handed out.
    /// </summary>
    public class RopcgAuthenticationHandler : AuthenticationHandler<RopcgAuthenticationOptions>, IAuthenticationRequestHandler
    {
        private const string BearerPrefix = "Bearer ";
        private readonly UserCache _userCache;
        private readonly PasswordHasher _passwordHasher;

        public RopcgAuthenticationHandler(IOptionsMonitor<RopcgAuthenticationOptions> options, ILoggerFactory logger, UrlEncoder encoder,
            UserCache userCache, PasswordHasher passwordHasher)
            : base(options, logger, encoder)
        {
            _userCache = userCache;
            _passwordHasher = passwordHasher;
        }

        /// <summary>
        /// Returns false for anything but a POST to the token path, so the request continues down
        /// the pipeline; true means the response was written here.
        /// </summary>
        public async Task<bool> HandleRequestAsync()
        {
            if (!HttpMethods.IsPost(Request.Method) || !Request.Path.Equals(Uris.TokenPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A non-form body leaves every field null, which is reported as a missing grant_type.
            var form = Request.HasFormContentType ? await Request.ReadFormAsync(Context.RequestAborted) : null;
            string grantType = form?[RopcgConstants.Parameters.GrantType];
            string username = form?["username"];
            string password = form?["password"];
            if (string.IsNullOrEmpty(grantType))
            {
                return await WriteAsync(StatusCodes.Status400BadRequest, RopcgConstants.Errors.InvalidRequest, "The grant_type is missing.");
            }
            if (grantType != RopcgConstants.GrantTypes.Password)
            {
                return await WriteAsync(StatusCodes.Status400BadRequest, RopcgConstants.Errors.UnsupportedGrantType, $"The grant_type must be {RopcgConstants.GrantTypes.Password}.");
            }
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return await WriteAsync(StatusCodes.Status400BadRequest, RopcgConstants.Errors.InvalidRequest, "The username and password are required.");
            }

            // The username is compared lower-cased, and users with a lock secret are never
            // matched. SingleOrDefault throws if two cached users share the key.
            var user = _userCache.Users.SingleOrDefault(a => a.UserKey == username.ToLowerInvariant() && a.LockSecret == null);
            // An unknown user, a user without a token and a wrong password all give the same
            // error.
            if (user?.Token == null || !_passwordHasher.VerifyHashedPassword(user.Password, password))
            {
                return await WriteAsync(StatusCodes.Status400BadRequest, RopcgConstants.Errors.InvalidGrant, "The username or password is wrong.");
            }

            // The stored token goes back through FromBase64; HandleAuthenticateAsync applies
            // ToBase64 to the bearer value before comparing, so both sides must stay in step.
            return await WriteAsync(StatusCodes.Status200OK, new RopcgResponse { Token = user.Token.FromBase64() });
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string authorization = Request.Headers[HeaderNames.Authorization];
            // Without a bearer header the result is NoResult rather than Fail, so other schemes
            // can still authenticate the request.
            if (authorization == null || !authorization.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            var token = authorization.Substring(BearerPrefix.Length).Trim().ToBase64();
            var user = _userCache.Users.FirstOrDefault(a => a.Token == token && a.LockSecret == null);
            if (user == null)
            {
                return Task.FromResult(AuthenticateResult.Fail("The token is not valid."));
            }

            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.NameIdentifier, user.UserKey),
                new Claim(ClaimTypes.Name, user.DisplayName),
            }, Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Response.StatusCode = StatusCodes.Status401Unauthorized;
            // Only the status and header are set; no body is written.
            Response.Headers[HeaderNames.WWWAuthenticate] = RopcgConstants.TokenTypes.Bearer;
            return Task.CompletedTask;
        }

        private Task<bool> WriteAsync(int statusCode, string error, string errorDescription) =>
            WriteAsync(statusCode, new RopcgResponse { Error = error, ErrorDescription = errorDescription });

        private async Task<bool> WriteAsync(int statusCode, RopcgResponse response)
        {
            Response.StatusCode = statusCode;
            Response.ContentType = "application/json";
            await Response.WriteAsync(JsonConvert.SerializeObject(response), Context.RequestAborted);
            return true;
        }
    }
}
