/*
 * Wraps the ASP.NET Core Identity password hasher, which is used here without a user object.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security
{
    public class PasswordHasher
    {
        private readonly PasswordHasher<object> _hasher = new PasswordHasher<object>();

        public string HashPassword(string password) => _hasher.HashPassword(null, password);

        /// <summary>
        /// An empty stored hash or a null password fails without calling the hasher. Any result
        /// other than Failed, including a rehash-needed result, counts as a match.
        /// </summary>
        public bool VerifyHashedPassword(string hashedPassword, string password) =>
            !string.IsNullOrEmpty(hashedPassword) && password != null &&
            _hasher.VerifyHashedPassword(null, hashedPassword, password) != PasswordVerificationResult.Failed;
    }
}
