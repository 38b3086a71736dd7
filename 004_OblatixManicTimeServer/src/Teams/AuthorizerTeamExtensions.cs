/*
 * Converts the string resource ids that an authorizer grants for teams under a given operation
 * into integer team ids.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Teams;

public static class AuthorizerTeamExtensions
{
    public static async Task<int[]> GetAuthorizedTeamIdsAsync(this IAuthorizer authorizer, Operation operation, CancellationToken cancellationToken)
    {
        var authorizedTeamIds = await authorizer.GetAuthorizedResourceIdsAsync(ResourceType.Team, operation, cancellationToken).ConfigureAwait(false);
        // Each id goes through int.Parse, so one non-numeric id makes the whole call throw rather
        // than being skipped.
        return authorizedTeamIds.Select(int.Parse).ToArray();
    }
}
