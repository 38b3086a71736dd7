/*
 * Represents a Windows account as a user source, keyed by its security identifier string and
 * carrying the account name. Display details come from a callback supplied at construction, which
 * receives the SID and a token. Fetching details bounds the callback by a timeout joined with the
 * caller's token and turns every failure into a default result, logging all but cancellations.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    [SupportedOSPlatform("windows")]
    public class WindowsUser : IUserSource
    {
        private readonly Func<string, CancellationToken, Task<string>> _getDisplayNameBySidAsync;

        public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<string>>? getDisplayNameBySidAsync = null)
        {
            UserKey = securityId;
            Username = username;
            _getDisplayNameBySidAsync = getDisplayNameBySidAsync!;
        }

        /// <summary>
        /// Rejects a null identity and an anonymous one whose User SID is null; otherwise the SID
        /// string becomes UserKey and the identity's Name becomes Username.
        /// </summary>
        public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string>>? getDisplayNameBySidAsync = null)
        {
            if (windowsIdentity == null)
                throw new ArgumentNullException(nameof(windowsIdentity));
            if (windowsIdentity.User == null)
                throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));

            return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
        }

        public string UserType => "Windows";

        public string UserKey { get; }

        public string Username { get; }

        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            try
            {
                string displayName;
                // The linked source cancels when either the caller's token fires or the timeout
                // elapses, e.g. a 5-second timeout cancels after 5 seconds even if the caller
                // never does; the callback must observe the token for this to stop it.
                using (var jointCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    jointCancellationTokenSource.CancelAfter(timeout);
                    displayName = await _getDisplayNameBySidAsync(UserKey, jointCancellationTokenSource.Token);
                }
                return new UserDetails(displayName, null, null);
            }
            catch (OperationCanceledException)
            {
                return default;
            }
            catch (ArgumentException exc) when (exc.Message.Contains("5101"))
            {
                ApplicationLog.WriteWarning($"Error getting user details for username {Username} with SecurityId '{UserKey}' (5101). Skipping... '{exc}'");
                return default;
            }
            catch (Exception exc)
            {
                ApplicationLog.WriteError($"Error getting user details for username {Username} with SecurityId '{UserKey}'. '{exc}'");
                return default;
            }
        }
    }
}
