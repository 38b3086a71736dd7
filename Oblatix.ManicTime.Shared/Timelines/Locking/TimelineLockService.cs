/*
 * Serializes updates to a timeline by holding an in-process async lock per timeline key, and can
 * load the timeline once the lock is held. LockAndGetTimelineForUpdateAsync bundles the lock and
 * the loaded timeline into a SingleTimelineLock, whose disposal releases the lock, so callers must
 * dispose it when their update is done. Waiting longer than the timeout ends in a
 * TimeoutException.
 */
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

public class TimelineLockService
{
	private readonly ITimelineService _timelineService;
	/// <summary>
	/// Created with ignoreCase set to false, so keys that differ only in letter case are locked
	/// independently.
	/// </summary>
	private readonly AsyncLockWithKey _locks = new(ignoreCase: false);

	public TimelineLockService(ITimelineService timelineService)
	{
		_timelineService = timelineService;
	}

	public bool IsTimelineLocked(string timelineKey) => _locks.IsLocked(timelineKey);

	/// <summary>
	/// A null result from LockAsync, meaning the lock was not obtained within the timeout, is
	/// turned into a TimeoutException.
	/// </summary>
	public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken) =>
		await _locks.LockAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false)
			?? throw new TimeoutException($"Timeline '{timelineKey}' is locked by another update.");

	public async Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
	{
		var timelineLock = await LockTimelineForUpdateAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false);
		try
		{
			// Reading after the lock is taken means no other holder of this lock can change the
			// timeline between this read and the caller's update.
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
				?? throw new TimelineNotFoundException("Timeline does not exist: " + timelineKey);
			return new SingleTimelineLock(timeline, timelineLock);
		}
		catch
		{
			// Releases the lock when loading fails or the timeline is missing, so the key is not
			// left locked after the exception propagates.
			timelineLock.Dispose();
			throw;
		}
	}
}

/// <summary>
/// Dispose only releases the lock; the Timeline snapshot stays readable afterward.
/// </summary>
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
