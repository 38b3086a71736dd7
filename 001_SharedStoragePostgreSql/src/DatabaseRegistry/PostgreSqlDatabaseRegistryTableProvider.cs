/*
 * Supplies the SQL for the databaseregistry table, which records, for each database name, the
 * applied schema version and a lock value. It also supplies a session-wide advisory lock that
 * guards registry work.
 */
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;

namespace Shared.Storage.PostgreSql.DatabaseRegistry;

public class PostgreSqlDatabaseRegistryTableProvider : ISqlDatabaseRegistryTableProvider
{
	public DbQuery CreateTableIfNotExists() => DbQuery.Create(
		"create table if not exists databaseregistry (" +
		"name varchar(100) not null primary key, " +
		"version int not null, " +
		"lockvalue varchar(1000) null, " +
		"updatedutctime timestamp not null default (now() at time zone 'utc'))");

	/// <summary>
	/// Because of on conflict do nothing, repeated calls leave an existing row untouched. A new
	/// name starts at version 0.
	/// </summary>
	public DbQuery AddDatabaseIfNotExists(string databaseName) => DbQuery.Create(
		"insert into databaseregistry (name, version) values (@Name, 0) on conflict (name) do nothing",
		Name(databaseName));

	public DbQuery GetDatabase(string databaseName) => DbQuery.Create(
		"select version, lockvalue from databaseregistry where name = @Name",
		Name(databaseName));

	public DbQuery SetVersion(string databaseName, int version) => DbQuery.Create(
		"update databaseregistry set version = @Version, updatedutctime = now() at time zone 'utc' where name = @Name",
		Name(databaseName), new DbQueryParameter("Version", version));

	/// <summary>
	/// Acts as compare-and-swap: the row changes only while lockvalue still equals currentLock. The
	/// is not distinct from test treats two nulls as equal, so a null currentLock can take a free
	/// lock. If another value was set in the meantime, no row is updated.
	/// </summary>
	public DbQuery ReplaceLock(string databaseName, string currentLock, string newLock) => DbQuery.Create(
		"update databaseregistry set lockvalue = @NewLock where name = @Name and lockvalue is not distinct from @CurrentLock",
		Name(databaseName), new DbQueryParameter("CurrentLock", currentLock), new DbQueryParameter("NewLock", newLock));

	/// <summary>
	/// hashtext of a fixed string gives every connection the same key, so sessions queue here. The
	/// lock belongs to the session, and repeated locks stack, so each LockSession needs a matching
	/// UnlockSession on the same connection.
	/// </summary>
	public DbQuery LockSession() => DbQuery.Create("select pg_advisory_lock(hashtext('databaseregistry'))");

	public DbQuery UnlockSession() => DbQuery.Create("select pg_advisory_unlock(hashtext('databaseregistry'))");

	private static DbQueryParameter Name(string databaseName) => new("Name", databaseName);
}
