/*
 * Gives each key its own async lock. A key's entry keeps a one-slot semaphore and a count of
 * callers that hold or wait for it, and the entry is removed when that count reaches zero, so idle
 * keys do not stay in the dictionary. LockAsync returns null on timeout, and disposing the handle
 * it returns releases the lock.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

public sealed class AsyncLockWithKey
{
	private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks;

	public AsyncLockWithKey(bool ignoreCase)
	{
		_locks = new Dictionary<string, (SemaphoreSlim, int)>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
	}

	public Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default) =>
		LockAsync(key, Timeout.InfiniteTimeSpan, cancellationToken);

	public async Task<IDisposable> LockAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
	{
		SemaphoreSlim semaphore;
		lock (_locks)
		{
			var entry = _locks.GetValueOrDefault(key);
			semaphore = entry.Semaphore ?? new SemaphoreSlim(1, 1);
			// The count rises before waiting, so a concurrent Leave cannot remove the entry while
			// someone still waits. With one holder and one waiter the count is 2, and the holder's
			// release leaves 1.
			_locks[key] = (semaphore, entry.Users + 1);
		}
		bool entered;
		try
		{
			entered = await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			// A canceled wait still lowers the count, so the entry does not stay behind.
			Leave(key);
			throw;
		}
		if (!entered)
		{
			Leave(key);
			return null;
		}
		return new Disposable(() =>
		{
			semaphore.Release();
			Leave(key);
		});
	}

	public bool IsLocked(string key)
	{
		lock (_locks)
		{
			// True only while a caller holds the key, not while callers are merely waiting.
			return _locks.TryGetValue(key, out var entry) && entry.Semaphore.CurrentCount == 0;
		}
	}

	private void Leave(string key)
	{
		lock (_locks)
		{
			var entry = _locks[key];
			if (entry.Users == 1)
			{
				_locks.Remove(key);
			}
			else
			{
				_locks[key] = (entry.Semaphore, entry.Users - 1);
			}
		}
	}
}
