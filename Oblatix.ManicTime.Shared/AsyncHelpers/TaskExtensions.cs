/*
 * Runs a task without awaiting it and logs its exception if it faults; cancellation and success
 * are ignored.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

public static class TaskExtensions
{
	public static void Forget(this Task task) =>
		task.ContinueWith(a => ApplicationLog.WriteError(a.Exception!), TaskContinuationOptions.OnlyOnFaulted);
}
