/*
 * Builds a user source by passing the username and any given display name, password, token and
 * secrets into a new ManicTimeUser, returned as IUserSource.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public IUserSource CreateUserSource(
            string username,
            string displayName = null,
            string password = null,
            string token = null,
            string cookieSecret = null,
            string lockSecret = null,
            string passwordResetSecret = null)
        {
            // Each call creates a new instance, and any argument left out reaches the constructor
            // as null.
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
        }
    }
}
