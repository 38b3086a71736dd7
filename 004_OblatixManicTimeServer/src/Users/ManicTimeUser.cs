/*
 * Holds an account of the built-in user type with its username, display name, password, token and
 * secrets. The full constructor sets everything. A shorter one sets only name, display name and
 * lock secret. A password-reset form stores the email as Username along with the reset secret and
 * date. Create takes only the NameIdentifier claim as the username and the identity name as the
 * display name, so a missing claim leaves Username null.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public class ManicTimeUser : IUserSource
    {
        public const string UserTypeName = "ManicTime";

        public ManicTimeUser(string username, string displayName, string password, string token, string cookieSecret, string lockSecret, string passwordResetSecret)
        {
            Username = username;
            DisplayName = displayName;
            Password = password;
            Token = token;
            CookieSecret = cookieSecret;
            LockSecret = lockSecret;
            PasswordResetSecret = passwordResetSecret;
        }

        public ManicTimeUser(string username, string displayName, string lockSecret)
            : this(username, displayName, null, null, null, lockSecret, null)
        {
        }

        public ManicTimeUser(string email, string passwordResetSecret, DateTime passwordResetDate)
            : this(email, null, null, null, null, null, passwordResetSecret)
        {
            PasswordResetDate = passwordResetDate;
        }

        public static ManicTimeUser Create(ClaimsIdentity identity) =>
            new ManicTimeUser(identity.FindFirst(ClaimTypes.NameIdentifier)?.Value, identity.Name, null, null, null, null, null);

        public string UserType => UserTypeName;

        /// <summary>
        /// The lowercased username, so keys match regardless of case; null when Username is null.
        /// </summary>
        public string UserKey => Username?.ToLowerInvariant();

        public string Username { get; }

        public string DisplayName { get; }

        public string Password { get; }

        public string Token { get; }

        public string CookieSecret { get; }

        public string LockSecret { get; }

        public string PasswordResetSecret { get; }

        public DateTime? PasswordResetDate { get; }

        /// <summary>
        /// The display name falls back to Username, and Username doubles as the email only when
        /// ValidateEmail accepts it.
        /// </summary>
        public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult(new UserDetails(DisplayName ?? Username, this.ValidateEmail() ? Username : null, null));

        public override string ToString() => Username;
    }
}
