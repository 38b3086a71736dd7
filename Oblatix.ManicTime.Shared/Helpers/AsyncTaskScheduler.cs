/*
 * Runs an async task on a one-shot timer without ever overlapping itself. Each run may return the
 * delay until its next run, and a null delay leaves the timer idle. One lock guards the flags and
 * the timer. StopAsync cancels the token, disposes the timer and then waits for the run in
 * progress.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Helpers;

public class AsyncTaskScheduler
{
	private readonly Func<CancellationToken, Task<TimeSpan?>> _task;
	private readonly CancellationTokenSource _stop = new();
	private readonly object _syncRoot = new();
	private readonly Timer _timer;
	private Task _running = Task.CompletedTask;
	private bool _isRunning;
	/// <summary>
	/// Set when the timer fires during a run. RunAsync then reschedules with zero delay, so any
	/// number of firings during one run collapse into one extra run.
	/// </summary>
	private bool _isDue;
	private bool _isScheduled;

	public AsyncTaskScheduler(Func<CancellationToken, Task<TimeSpan?>> task)
	{
		_task = task;
		_timer = new Timer(_ => OnDue());
	}

	public void Schedule(TimeSpan delay)
	{
		lock (_syncRoot)
		{
			if (!_stop.IsCancellationRequested)
			{
				_isScheduled = true;
				_timer.Change(delay, Timeout.InfiniteTimeSpan);
			}
		}
	}

	public async Task StopAsync()
	{
		Task running;
		lock (_syncRoot)
		{
			_stop.Cancel();
			_timer.Dispose();
			running = _running;
		}
		await running.ConfigureAwait(false);
	}

	private void OnDue()
	{
		lock (_syncRoot)
		{
			_isScheduled = false;
			if (_stop.IsCancellationRequested)
			{
				return;
			}
			if (_isRunning)
			{
				_isDue = true;
				return;
			}
			_isRunning = true;
			_running = Task.Run(RunAsync);
		}
	}

	private async Task RunAsync()
	{
		TimeSpan? next = null;
		try
		{
			next = await _task(_stop.Token).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			if (!_stop.IsCancellationRequested)
			{
				ApplicationLog.WriteError(exception);
			}
		}
		lock (_syncRoot)
		{
			_isRunning = false;
			if (_isDue)
			{
				_isDue = false;
				next = TimeSpan.Zero;
			}
			// _isScheduled keeps the delay returned by a run from overriding a Schedule call made
			// while that run was in progress.
			if (next != null && !_isScheduled && !_stop.IsCancellationRequested)
			{
				_isScheduled = true;
				_timer.Change(next.Value, Timeout.InfiniteTimeSpan);
			}
		}
	}
}
