/*
 * Represents a user named by a web request header, with the same user type as ManicTimeUser. A
 * blank or whitespace header gives null. Otherwise the trimmed header text, multiple values joined
 * as StringValues.ToString renders them, becomes the username and display name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public class TestUser : IUserSource
    {
        private TestUser(string username)
        {
            Username = username;
        }

        public static TestUser CreateFromWebRequestHeaderValue(StringValues headerValue) =>
            string.IsNullOrWhiteSpace(headerValue) ? null : new TestUser(headerValue.ToString().Trim());

        public string UserType => ManicTimeUser.UserTypeName;

        public string UserKey => Username.ToLowerInvariant();

        public string Username { get; }

        public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult(new UserDetails(Username, null, null));
    }
}
