using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

public static class TaskExtensions
{
	/// <summary>Lets the task run on without waiting for it; its error, if any, goes to the log.</summary>
	public static void Forget(this Task task) =>
		task.ContinueWith(a => ApplicationLog.WriteError(a.Exception!), TaskContinuationOptions.OnlyOnFaulted);
}
