/*
 * Stores users as "User" documents with a soft delete: deleting sets Deleted through a normal
 * save. Every read is sorted by UserId, and every save publishes UsersChanged so UserCache
 * reloads. The document key is the lowercased username for live users and null for deleted ones,
 * and the computed index is the "type:key" string, which GetAsync uses for lookups by user type
 * and key.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.Users;

public class UserDatabase : IUserDatabase, IDocumentDatabase
{
	/// <summary>
	/// A single shared instance suffices because the message carries no data.
	/// </summary>
	private static readonly UsersChanged UsersChangedInstance = new();
	private readonly DocumentDatabase _documentDatabase;
	private readonly IObserver<UsersChanged> _usersChangedObserver;

	public UserDatabase(DocumentDatabase documentDatabase, IObserver<UsersChanged> usersChangedObserver)
	{
		_documentDatabase = documentDatabase;
		_usersChangedObserver = usersChangedObserver;
	}

	/// <summary>
	/// Unlike the UserDatabaseQuery overload, this and GetUsersAsync do not filter on Deleted, so
	/// soft-deleted users are included.
	/// </summary>
	public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default) =>
		GetAsync(DocumentQuery.All, cancellationToken);

	public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
		GetAsync(DocumentQuery.All.WithIds(userIds.Select(a => a.ToString(CultureInfo.InvariantCulture)).ToArray()), cancellationToken);

	public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
	{
		// Null UserIds means all users; a set UserTypeAndKey narrows the query to the computed
		// "type:key" index.
		var documentQuery = query.UserIds == null ? DocumentQuery.All : DocumentQuery.All.WithIds(query.UserIds.Select(a => a.ToString(CultureInfo.InvariantCulture)).ToArray());
		documentQuery = query.UserTypeAndKey == null ? documentQuery : documentQuery.WithIndex(query.UserTypeAndKey);
		var users = await GetAsync(documentQuery, cancellationToken).ConfigureAwait(false);
		// Filtering afterward means AllNotMarkedAsDeleted excludes soft-deleted users and
		// AllMarkedAsDeleted returns only them.
		return users.Where(a => a.Deleted == query.MarkedAsDeleted).ToArray();
	}

	public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("UserDatabase.Save"))
		{
			// A zero UserId means the user is new; the stored copy gets its ID from the document
			// metadata.
			var saved = user.UserId == 0
				? await _documentDatabase.CreateAsync(user, cancellationToken).ConfigureAwait(false)
				: await _documentDatabase.UpdateAsync(user, cancellationToken).ConfigureAwait(false);
			// Published only after the store call returns; if it throws, no notification is sent.
			_usersChangedObserver.OnNext(UsersChangedInstance);
			return saved;
		}
	}

	public async Task DeleteAsync(int userId, CancellationToken cancellationToken = default)
	{
		// An unknown or already deleted user leaves nothing to do.
		var user = (await GetUsersAsync(cancellationToken, userId).ConfigureAwait(false)).SingleOrDefault();
		if (user is { Deleted: false })
		{
			// Saving rather than deleting the document keeps the record, fires the change
			// notification and, through the mapping, sets its key to null.
			await SaveAsync(user with { Deleted = true }, cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task<ServerUser[]> GetAsync(DocumentQuery query, CancellationToken cancellationToken)
	{
		using (Profiler.Task("UserDatabase.Get"))
		{
			var users = await _documentDatabase.GetAsync<ServerUser>(query, cancellationToken).ConfigureAwait(false);
			// Sorting gives callers a stable order by ID regardless of how the store returns
			// documents.
			return users.OrderBy(a => a.UserId).ToArray();
		}
	}

	void IDocumentDatabase.Configure()
	{
		_documentDatabase.Configure(DocumentConfiguration.Create<ServerUser>()
			.SetDocumentType("User")
			.SetId(a => a.UserId)
			.SetKey(a => a.Deleted ? null : a.Username.ToLowerInvariant(), isGenerated: false)
			.SetComputedIndex(a => UserTypeAndKey.Format(a.UserType, a.UserKey))
			.DoNotSerialize(a => a.UserId)
			.SetUpdateDocumentMetadata((a, metadata) => a with { UserId = int.Parse(metadata.Id, CultureInfo.InvariantCulture) }));
	}
}
