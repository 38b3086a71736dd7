/*
 * Resolves Windows accounts by name or security identifier into WindowsUser objects and looks up
 * their display names. Both lookups translate back to an NT account name, and each resulting
 * WindowsUser gets GetDisplayNameAsync as its display-name callback. Display names are searched on
 * the local machine first, then in the domain, on a thread-pool task.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users
{
    public class WindowsUserFinder : IWindowsUserFinder
    {
        [SupportedOSPlatform("windows")]
        public WindowsUser? Find(string username)
        {
            // Names already qualified with a backslash or an at sign are used as given; a bare
            // name such as user1 is prefixed with the machine's NetBIOS domain and a backslash.
            var accountName = (username.Contains('\\') || username.Contains('@')) ?
                 username : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
            var ntAccount = new NTAccount(accountName);            
            try
            {
                // IdentityNotMappedException derives from SystemException, so an unmapped name
                // lands in the catch below and yields null, as do other system errors from
                // translation.
                return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
            }
            catch (SystemException)// Catch IdentityNotMappedException, SystemException
            {
                // Not found
            }
            return null;
        }

        [SupportedOSPlatform("windows")]
        public WindowsUser? FindBySecurityId(string securityIdentifier)
        {
            // A malformed SID string makes the SecurityIdentifier constructor throw
            // ArgumentException, which is not caught here.
            var securityIdentity = new SecurityIdentifier(securityIdentifier);
            return FindByIdentityReference(securityIdentity);
        }

        [SupportedOSPlatform("windows")]
        public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
        {
            return Task.Run(
                () =>
                    {
                        try
                        {
                            ContextType[] types = { ContextType.Machine, ContextType.Domain };
                            foreach (var type in types)
                            {
                                // Cancellation is checked only between lookups; a directory query
                                // already running is not interrupted.
                                cancellationToken.ThrowIfCancellationRequested();

                                var displayName = GetDisplayName(securityIdentifier, type);

                                cancellationToken.ThrowIfCancellationRequested();

                                if (displayName != null)
                                    return displayName;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrown so cancellation reaches the awaiting caller as an exception
                            // rather than a null result.
                            throw;
                        }
                        catch (Exception exc)
                        {
                            ApplicationLog.WriteError(exc);
                        }

                        return null;
                    }, cancellationToken);
        }


        [SupportedOSPlatform("windows")]
        private string? GetDisplayName(string securityIdentifier, ContextType contextType)
        {
            try
            {
                using (var ctx = new PrincipalContext(contextType))
                {
                    // Both the context and the found principal are disposed; a principal without a
                    // display name returns null, so the loop tries the next context.
                    using var user = UserPrincipal.FindByIdentity(ctx, securityIdentifier);
                    if (user != null)
                        return user.DisplayName;
                }
            }
            catch (Exception exc)
            {
                ApplicationLog.WriteError(exc);
            }

            return null;
        }

        [SupportedOSPlatform("windows")]
        private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
        {
            try
            {
                var ntAccountRef = identityReference.Translate(typeof(NTAccount));

                return new WindowsUser(identityReference.ToString()!,
                    ntAccountRef.Value,
                    GetDisplayNameAsync);
            }
            catch (IdentityNotMappedException )
            {
                // Not found

            }
            return null;
        }
    }
}
