using System.Globalization;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.Teams;

public class Team
{
	public int TeamId { get; set; }

	public string Name { get; set; }

	public TeamMember[] Members { get; set; } = Array.Empty<TeamMember>();

	/// <summary>The stored version, new on each save (null before the first).</summary>
	public string Timestamp { get; set; }

	/// <summary>A copy of the team with these members.</summary>
	public Team SetMembers(IEnumerable<TeamMember> members) => new() { TeamId = TeamId, Name = Name, Members = members.ToArray(), Timestamp = Timestamp };
}

/// <summary>A user in a team, with all his devices or (by its display name) one of them.</summary>
public sealed record TeamMember(int UserId, string DeviceName)
{
	public bool Includes(int userId, string deviceName) =>
		UserId == userId && (string.IsNullOrEmpty(DeviceName) || string.Equals(DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
}

/// <summary>The teams as documents of type "Team", their id from the type's sequence.</summary>
public class TeamDatabase : IDocumentDatabase
{
	private readonly DocumentDatabase _documentDatabase;

	public TeamDatabase(DocumentDatabase documentDatabase)
	{
		_documentDatabase = documentDatabase;
	}

	public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TeamDatabase.GetAll"))
		{
			return await _documentDatabase.GetAsync<Team>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>The team with the id, or null.</summary>
	public async Task<Team> GetAsync(int id, CancellationToken cancellationToken = default) =>
		(await _documentDatabase.GetAsync<Team>(DocumentQuery.All.WithIds(new[] { id.ToString(CultureInfo.InvariantCulture) }), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

	/// <summary>Creates the team (without an id) or updates it; the team as stored.</summary>
	public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken = default) => team.TeamId == 0
		? _documentDatabase.CreateAsync(team, cancellationToken)
		: _documentDatabase.UpdateAsync(team, cancellationToken);

	void IDocumentDatabase.Configure()
	{
		_documentDatabase.Configure(DocumentConfiguration.Create<Team>()
			.SetDocumentType("Team")
			.SetId(a => a.TeamId)
			.DoNotSerialize(a => a.TeamId)
			.SetComputedTimestamp(a => a.Timestamp, a => RandomSequence.Parse(a).Next().Format())
			.DoNotSerialize(a => a.Timestamp)
			.SetUpdateDocumentMetadata((a, metadata) =>
			{
				a.TeamId = int.Parse(metadata.Id, CultureInfo.InvariantCulture);
				a.Timestamp = metadata.Timestamp;
				return a;
			}));
	}
}
