/*
 * Maps team resource ids to display names. It loads all teams once, parses each id as an integer
 * team id, and returns the team's name, or "(unknown team)" when the id is not numeric or no team
 * has it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams
{
    [ServiceProvider(ResourceType.Team)]
    public class TeamResourceNameProvider : IResourceNameProvider
    {
        private readonly TeamDatabase _teamDatabase;

        public TeamResourceNameProvider(TeamDatabase teamDatabase)
        {
            _teamDatabase = teamDatabase;
        }

        public async Task<Dictionary<string, string>> GetResourceNamesAsync(IEnumerable<string> resourceIds, CancellationToken cancellationToken)
        {
            var teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.TeamId);
            // Example: with team 12 named "Dev", "12" maps to "Dev", while "abc" and "99" map to
            // "(unknown team)". A resource id repeated in the input makes ToDictionary throw.
            return resourceIds
                .Select(a => new { ResourceId = a, TeamId = ConvertToTeamId(a)})
                .Select(a => new {
                        ResourceId = a.ResourceId,
                        Team = !a.TeamId.HasValue ? (Team)null : teams.GetValueOrDefault(a.TeamId.Value)
                })
                .ToDictionary(a => a.ResourceId, a => a.Team == null ? "(unknown team)" : a.Team.Name);
        }

        private int? ConvertToTeamId(string a)
        {
            if (!int.TryParse(a, out int result))
            {
                return null;
            }

            return result;
        }
    }
}
