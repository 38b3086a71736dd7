namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
	/// <summary>All users, those marked as deleted too.</summary>
	Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default);

	/// <summary>The users with these ids, those marked as deleted too.</summary>
	Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

	Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default);

	/// <summary>
	/// Creates the user (when it has no id yet) or updates it; the user as stored. Two users not marked as deleted cannot have
	/// the same username (in any case): that fails with a <see cref="ConcurrencyException"/>.
	/// </summary>
	Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default);

	/// <summary>Marks the user as deleted (its username is free again); the stores drop their references to it later.</summary>
	Task DeleteAsync(int userId, CancellationToken cancellationToken = default);
}

/// <summary>Published after a user was saved.</summary>
public class UsersChanged
{
}
