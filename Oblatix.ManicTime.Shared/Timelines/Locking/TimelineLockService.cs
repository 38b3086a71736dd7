namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>One writer at a time for each timeline (in this process).</summary>
public class TimelineLockService
{
	private readonly ITimelineService _timelineService;
	private readonly Dictionary<string, Entry> _locks = new();

	public TimelineLockService(ITimelineService timelineService)
	{
		_timelineService = timelineService;
	}

	public bool IsTimelineLocked(string timelineKey)
	{
		lock (_locks)
		{
			return _locks.TryGetValue(timelineKey, out var entry) && entry.Semaphore.CurrentCount == 0;
		}
	}

	/// <summary>Throws <see cref="TimeoutException"/> when another writer holds the timeline longer than the timeout.</summary>
	public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
	{
		Entry entry;
		lock (_locks)
		{
			if (!_locks.TryGetValue(timelineKey, out entry))
			{
				_locks[timelineKey] = entry = new Entry();
			}

			entry.Users++;
		}

		var entered = false;
		try
		{
			entered = await entry.Semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			if (!entered)
			{
				Release(timelineKey, entry, false);
			}
		}

		if (!entered)
		{
			throw new TimeoutException($"Timeline '{timelineKey}' is locked by another update.");
		}

		return new Disposable(() => Release(timelineKey, entry, true));
	}

	/// <summary>Throws <see cref="TimelineNotFoundException"/> when there is no such timeline.</summary>
	public async Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
	{
		var timelineLock = await LockTimelineForUpdateAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false);
		try
		{
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
				?? throw new TimelineNotFoundException("Timeline does not exist: " + timelineKey);
			return new SingleTimelineLock(timeline, timelineLock);
		}
		catch
		{
			timelineLock.Dispose();
			throw;
		}
	}

	private void Release(string timelineKey, Entry entry, bool entered)
	{
		lock (_locks)
		{
			if (entered)
			{
				entry.Semaphore.Release();
			}

			if (--entry.Users == 0)
			{
				_locks.Remove(timelineKey);
			}
		}
	}

	private class Entry
	{
		public readonly SemaphoreSlim Semaphore = new(1, 1);
		public int Users;
	}
}

/// <summary>A held timeline lock and the timeline as it was read under it.</summary>
public sealed class SingleTimelineLock : IDisposable
{
	private readonly IDisposable _lock;

	public SingleTimelineLock(Timeline timeline, IDisposable @lock)
	{
		Timeline = timeline;
		_lock = @lock;
	}

	public Timeline Timeline { get; }

	public void Dispose() => _lock.Dispose();
}

public class TimelineNotFoundException : Exception
{
	public TimelineNotFoundException(string message)
		: base(message)
	{
	}
}
