namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Which users: those marked as deleted or not, with one of the ids, and of one type and key.</summary>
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

	/// <summary>Null for any id.</summary>
	public int[] UserIds { get; }

	/// <summary>As <see cref="Users.UserTypeAndKey.Format"/> gives it; null for any.</summary>
	public string UserTypeAndKey { get; }

	public UserDatabaseQuery WithUserIds(params int[] userIds) => new(MarkedAsDeleted, userIds, UserTypeAndKey);

	public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) =>
		new(MarkedAsDeleted, UserIds, Users.UserTypeAndKey.Format(userType, userKey));
}
