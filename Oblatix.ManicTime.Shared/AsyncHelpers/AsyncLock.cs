/*
 * Provides async mutual exclusion on a one-slot semaphore; disposing the returned handle releases
 * it. The lock is not reentrant, so a second wait by the holder blocks.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

public sealed class AsyncLock : IDisposable
{
	private readonly SemaphoreSlim _semaphore = new(1, 1);

	public async Task<IDisposable> LockAsync(CancellationToken cancellationToken = default)
	{
		await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
		return new Disposable(() => _semaphore.Release());
	}

	public void Dispose() => _semaphore.Dispose();
}
