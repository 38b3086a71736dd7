/*
 * Models teams and their members and stores teams through the document database. Team's change
 * methods return new instances that keep TeamId and Timestamp. SaveAsync relies on that id to
 * choose between creating (id 0) and updating. Configure keeps TeamId and Timestamp out of the
 * serialized body and restores them from document metadata. RemoveAllDeletedUserReferencesAsync
 * reads the users marked as deleted and rewrites each team that still lists them.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Teams;

public class Team
{
	public int TeamId { get; set; }

	public string Name { get; set; }

	public TeamMember[] Members { get; set; } = Array.Empty<TeamMember>();

	public string Timestamp { get; set; }

	/// <summary>
	/// Returns a copy instead of changing this instance. The copy keeps TeamId and Timestamp, so
	/// saving it updates the same document.
	/// </summary>
	public Team SetMembers(IEnumerable<TeamMember> members) => new() { TeamId = TeamId, Name = Name, Members = members.ToArray(), Timestamp = Timestamp };

	/// <summary>
	/// TeamId stays 0, so SaveAsync creates a new document for it.
	/// </summary>
	public static Team CreateNew(string name) => new() { Name = name };

	public Team UpdateName(string name) => new() { TeamId = TeamId, Name = name, Members = Members, Timestamp = Timestamp };

	public Team RemoveMember(int userId) => SetMembers(Members.Where(a => a.UserId != userId));
}

public sealed record TeamMember(int UserId, string DeviceName)
{
	/// <summary>
	/// A member with no device name covers every device of that user. Otherwise the device name
	/// must match, ignoring case.
	/// </summary>
	public bool Includes(int userId, string deviceName) =>
		UserId == userId && (string.IsNullOrEmpty(DeviceName) || string.Equals(DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
}

public class TeamDatabase : IDocumentDatabase
{
	private readonly DocumentDatabase _documentDatabase;
	private readonly IUserDatabase _userDatabase;

	public TeamDatabase(DocumentDatabase documentDatabase, IUserDatabase userDatabase)
	{
		_documentDatabase = documentDatabase;
		_userDatabase = userDatabase;
	}

	public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TeamDatabase.GetAll"))
		{
			return await _documentDatabase.GetAsync<Team>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// The id is formatted with the invariant culture to match document ids. Returns null when no
	/// team has that id.
	/// </summary>
	public async Task<Team> GetAsync(int id, CancellationToken cancellationToken = default) =>
		(await _documentDatabase.GetAsync<Team>(DocumentQuery.All.WithIds(new[] { id.ToString(CultureInfo.InvariantCulture) }), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

	public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken = default) => team.TeamId == 0
		? _documentDatabase.CreateAsync(team, cancellationToken)
		: _documentDatabase.UpdateAsync(team, cancellationToken);

	public Task<int> DeleteAsync(int id, CancellationToken cancellationToken = default) =>
		_documentDatabase.DeleteAsync<Team>(DocumentQuery.All.WithIds(new[] { id.ToString(CultureInfo.InvariantCulture) }), cancellationToken);

	public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken = default)
	{
		var deletedUserIds = (await _userDatabase.GetAsync(UserDatabaseQuery.AllMarkedAsDeleted, cancellationToken).ConfigureAwait(false)).Select(a => a.UserId).ToHashSet();
		// Only teams that actually contain a deleted user are saved again.
		foreach (var team in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.Members.Any(m => deletedUserIds.Contains(m.UserId))))
		{
			await SaveAsync(team.SetMembers(team.Members.Where(a => !deletedUserIds.Contains(a.UserId))), cancellationToken).ConfigureAwait(false);
		}
	}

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
				// Id and timestamp are not serialized, so they are filled in from the document
				// metadata after each read.
				a.TeamId = int.Parse(metadata.Id, CultureInfo.InvariantCulture);
				a.Timestamp = metadata.Timestamp;
				return a;
			}));
	}
}
