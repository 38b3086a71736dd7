/*
 * Keeps an in-memory snapshot of non-deleted users, indexed by user ID and by user key, and
 * reloads it on demand when it is a minute old or when a UsersChanged notification has bumped the
 * version counter since it was read. Lookups are synchronous and block on the database query
 * whenever a reload is needed. Each snapshot is replaced as a whole, so one call sees a consistent
 * set of users.
 */
namespace Oblatix.ManicTime.Shared.Users.Caching;

public sealed class UserCache : IDisposable
{
	private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);
	private readonly IUserDatabase _userDatabase;
	private readonly IDisposable _subscription;
	private volatile Content _content;
	/// <summary>
	/// Incremented by every UsersChanged notification; a snapshot is tagged with the version read
	/// before its query, so a change arriving during a load makes the next call reload again.
	/// </summary>
	private int _version;

	public UserCache(IUserDatabase userDatabase, IObservable<UsersChanged> usersChanged)
	{
		_userDatabase = userDatabase;
		_subscription = usersChanged.Subscribe(_ => Interlocked.Increment(ref _version));
	}

	public IEnumerable<ServerUser> Users => GetContent().Users;

	public ServerUser Get(int userId) => GetContent().ById.GetValueOrDefault(userId);

	/// <summary>
	/// A null key returns null without touching the cache or the database.
	/// </summary>
	public ServerUser GetByUserKey(string userKey) => userKey == null ? null : GetContent().ByUserKey.GetValueOrDefault(userKey);

	public void Dispose() => _subscription.Dispose();

	private Content GetContent()
	{
		var version = Volatile.Read(ref _version);
		var content = _content;
		// A snapshot read at 10:00:00 under version 3 is reused until 10:01:00, unless the version
		// becomes 4 sooner.
		if (content != null && content.Version == version && DateTime.UtcNow - content.ReadUtc < MaxAge)
		{
			return content;
		}
		var readUtc = DateTime.UtcNow;
		// Callers that find a stale snapshot at the same time may each run the query; whichever
		// finishes last sets _content.
		var users = _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted).GetAwaiter().GetResult();
		content = new Content(users, readUtc, version);
		_content = content;
		return content;
	}

	private sealed class Content
	{
		public Content(ServerUser[] users, DateTime readUtc, int version)
		{
			Users = users;
			ReadUtc = readUtc;
			Version = version;
			// ToDictionary throws if two users share a UserId, whereas ByUserKey skips users
			// without a key and keeps the first user for a repeated key.
			ById = users.ToDictionary(a => a.UserId);
			ByUserKey = users.Where(a => a.UserKey != null).GroupBy(a => a.UserKey).ToDictionary(a => a.Key, a => a.First());
		}

		public ServerUser[] Users { get; }

		public DateTime ReadUtc { get; }

		public int Version { get; }

		public Dictionary<int, ServerUser> ById { get; }

		public Dictionary<string, ServerUser> ByUserKey { get; }
	}
}
