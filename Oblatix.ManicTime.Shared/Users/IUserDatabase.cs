/*
 * Declares user storage; UsersChanged is an empty message that UserDatabase publishes after each
 * save so UserCache drops its snapshot.
 */
namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
	Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default);

	Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

	Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default);

	Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default);

	Task DeleteAsync(int userId, CancellationToken cancellationToken = default);
}

public class UsersChanged
{
}
