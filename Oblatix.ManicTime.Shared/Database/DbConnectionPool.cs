/*
 * Limits open connections with a semaphore sized to maxConnections and reuses released
 * connections. GetConnectionAsync takes a slot, and ReleaseConnection returns it; a failed get
 * also returns it. Idle connections wait on a stack with their release time, creation times are
 * kept in a dictionary, and locking _idle guards both. A connection is reused only if it is open,
 * has been idle for less than the idle limit and is younger than the maximum age; all others are
 * disposed. After Dispose, released connections are closed instead of being kept.
 */
using System.Data;
using System.Data.Common;

namespace Oblatix.ManicTime.Shared.Database;

public class DbConnectionPool : IDisposable
{
	private readonly Func<DbConnection> _createConnection;
	private readonly TimeSpan _maxConnectionIdleTime;
	private readonly TimeSpan _maxConnectionAge;
	private readonly SemaphoreSlim _available;
	private readonly Stack<(DbConnection Connection, DateTime ReleasedUtc)> _idle = new();
	private readonly Dictionary<DbConnection, DateTime> _createdUtc = new();
	private bool _isDisposed;

	public DbConnectionPool(Func<DbConnection> createConnection, int maxConnections, TimeSpan maxConnectionIdleTime, TimeSpan maxConnectionAge, string name, string connectionPoolKey, string connectionPoolDatabaseType)
	{
		_createConnection = createConnection;
		_maxConnectionIdleTime = maxConnectionIdleTime;
		_maxConnectionAge = maxConnectionAge;
		_available = new SemaphoreSlim(maxConnections, maxConnections);
		Name = name;
		ConnectionInfoKey = connectionPoolKey;
		DatabaseType = connectionPoolDatabaseType;
	}

	public string Name { get; }

	public string ConnectionInfoKey { get; }

	public string DatabaseType { get; }

	public async Task<DbConnection> GetConnectionAsync(CancellationToken cancellationToken)
	{
		await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// The most recently released connection is tried first; stale ones are closed one by
			// one until a usable one is found or the stack is empty.
			while (TakeIdle() is { } idle)
			{
				if (idle.Connection.State == ConnectionState.Open && DateTime.UtcNow - idle.ReleasedUtc < _maxConnectionIdleTime && !IsTooOld(idle.Connection))
				{
					return idle.Connection;
				}
				Close(idle.Connection);
			}

			var connection = _createConnection();
			try
			{
				await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
			}
			catch
			{
				connection.Dispose();
				throw;
			}
			// The creation time is recorded only after the connection opens successfully.
			lock (_idle)
			{
				_createdUtc[connection] = DateTime.UtcNow;
			}
			return connection;
		}
		catch
		{
			_available.Release();
			throw;
		}
	}

	public void ReleaseConnection(DbConnection connection)
	{
		bool keep;
		lock (_idle)
		{
			// A connection with no recorded creation time counts as created at DateTime.MinValue,
			// so it is too old and is closed.
			keep = !_isDisposed && connection.State == ConnectionState.Open && !IsTooOld(connection);
			if (keep)
			{
				_idle.Push((connection, DateTime.UtcNow));
			}
		}
		if (!keep)
		{
			Close(connection);
		}
		// The slot is returned whether the connection was kept or closed.
		_available.Release();
	}

	public async Task CloseIdleConnectionsAsync()
	{
		while (TakeIdle() is { } idle)
		{
			lock (_idle)
			{
				_createdUtc.Remove(idle.Connection);
			}
			await idle.Connection.DisposeAsync().ConfigureAwait(false);
		}
	}

	public void Dispose()
	{
		lock (_idle)
		{
			_isDisposed = true;
		}
		CloseIdleConnectionsAsync().GetAwaiter().GetResult();
	}

	private (DbConnection Connection, DateTime ReleasedUtc)? TakeIdle()
	{
		lock (_idle)
		{
			return _idle.Count == 0 ? null : _idle.Pop();
		}
	}

	private bool IsTooOld(DbConnection connection)
	{
		lock (_idle)
		{
			// For example, with a maximum age of one hour, a connection created 61 minutes ago is
			// too old, whatever its idle time.
			return DateTime.UtcNow - _createdUtc.GetValueOrDefault(connection, DateTime.MinValue) >= _maxConnectionAge;
		}
	}

	private void Close(DbConnection connection)
	{
		lock (_idle)
		{
			_createdUtc.Remove(connection);
		}
		connection.Dispose();
	}
}
