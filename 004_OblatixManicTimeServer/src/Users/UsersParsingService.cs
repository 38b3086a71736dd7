/*
 * Parses "id;device" entries into team members and skips blank entries. "5" and "5;" both give
 * member 5 with a null device, and a non-numeric id makes int.Parse throw.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Users;

public class UsersParsingService
{
    public TeamMember[] ParseTeamMembers(string[] userIds) => userIds
        .Where(a => !string.IsNullOrWhiteSpace(a))
        .Select(a => a.Split(';', 2))
        .Select(a => new TeamMember(int.Parse(a[0], CultureInfo.InvariantCulture), a.Length == 2 && a[1].Length > 0 ? a[1] : null))
        .Distinct()
        .ToArray();
}
