/*
 * Immutable query for UserDatabase.GetAsync: it starts from one of the two static queries, and
 * each With method returns a new query, leaving the shared static instances unchanged.
 */
namespace Oblatix.ManicTime.Shared.Users;

public class UserDatabaseQuery
{
	public static readonly UserDatabaseQuery AllNotMarkedAsDeleted = new(false, null, null);

	public static readonly UserDatabaseQuery AllMarkedAsDeleted = new(true, null, null);

	private UserDatabaseQuery(bool markedAsDeleted, int[] userIds, string userTypeAndKey)
	{
		MarkedAsDeleted = markedAsDeleted;
		UserIds = userIds;
		UserTypeAndKey = userTypeAndKey;
	}

	public bool MarkedAsDeleted { get; }

	public int[] UserIds { get; }

	public string UserTypeAndKey { get; }

	public UserDatabaseQuery WithUserIds(params int[] userIds) => new(MarkedAsDeleted, userIds, UserTypeAndKey);

	/// <summary>
	/// Qualified as Users.UserTypeAndKey because the property of the same name hides the static
	/// class inside this type.
	/// </summary>
	public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) =>
		new(MarkedAsDeleted, UserIds, Users.UserTypeAndKey.Format(userType, userKey));
}
