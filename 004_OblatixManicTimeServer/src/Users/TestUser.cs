using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// Test mode only: the Test-User header names the user of the request, a ManicTime user that the server creates
    /// (without password) when it does not exist.
    /// </summary>
    public class TestUser : IUserSource
    {
        private TestUser(string username)
        {
            Username = username;
        }

        /// <summary>The user that the header names, or null without the header.</summary>
        public static TestUser CreateFromWebRequestHeaderValue(StringValues headerValue) =>
            string.IsNullOrWhiteSpace(headerValue) ? null : new TestUser(headerValue.ToString().Trim());

        public string UserType => ManicTimeUser.UserTypeName;

        public string UserKey => Username.ToLowerInvariant();

        public string Username { get; }

        public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult(new UserDetails(Username, null, null));
    }
}
