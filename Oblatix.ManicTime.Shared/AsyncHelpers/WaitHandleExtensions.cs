/*
 * Provides extensions for wait handles: setting an event that may already be disposed, and
 * awaiting a handle without blocking a thread.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

public static class WaitHandleExtensions
{
	public static void SafeSet(this ManualResetEvent resetEvent)
	{
		try
		{
			resetEvent.Set();
		}
		catch (ObjectDisposedException)
		{
		}
	}

	public static async Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
	{
		var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		// The callback completes the task with true when the handle is signaled and with false on
		// timeout.
		var registration = ThreadPool.RegisterWaitForSingleObject(handle, (_, timedOut) => completion.TrySetResult(!timedOut), null, timeout, executeOnlyOnce: true);
		try
		{
			using (cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken)))
			{
				return await completion.Task.ConfigureAwait(false);
			}
		}
		finally
		{
			// Unregisters in every case, so the thread-pool wait is dropped after a signal, a
			// timeout or a cancellation.
			registration.Unregister(null);
		}
	}
}
