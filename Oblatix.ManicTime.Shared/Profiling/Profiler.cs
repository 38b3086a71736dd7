/*
 * Times nested blocks of work and reports slow ones. Each handle from NewTask or Task becomes the
 * current task, held per asynchronous flow, and disposing it makes its parent current again. Info
 * and Error append lines to the current task and do nothing when there is none. Nested tasks share
 * their root's line list, and disposing a root logs every collected line as one warning when it
 * ran longer than SlowTaskThreshold, five seconds unless changed.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class Profiler
{
	private static readonly AsyncLocal<ProfilerTask> _current = new();

	public static TimeSpan SlowTaskThreshold { get; set; } = TimeSpan.FromSeconds(5);

	public static IDisposable NewTask(string name) => Start(name, null, null);

	public static IDisposable Task([CallerMemberName] string name = null, string details = null) => Start(name, details, _current.Value);

	public static void Info(string name, string value) => _current.Value?.Add($"{name}: {value}");

	public static void Error(Exception exception, string message) => _current.Value?.Add($"{message}: {exception.Message}");

	private static IDisposable Start(string name, string details, ProfilerTask parent)
	{
		// Name "Load" with details "42" gives "Load 42"; null details add nothing.
		var task = new ProfilerTask(name + (details == null ? "" : " " + details), parent);
		// Start is synchronous, so this assignment stays visible to the caller after it returns.
		_current.Value = task;
		return task;
	}

	private class ProfilerTask : IDisposable
	{
		private readonly string _name;
		private readonly ProfilerTask _parent;
		private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

		public ProfilerTask(string name, ProfilerTask parent)
		{
			_name = name;
			_parent = parent;
			Lines = parent?.Lines ?? new List<string>();
		}

		public List<string> Lines { get; }

		public void Add(string line)
		{
			// Tasks running in parallel under one root add to the same list, hence the lock.
			lock (Lines)
			{
				Lines.Add(line);
			}
		}

		public void Dispose()
		{
			_stopwatch.Stop();
			_current.Value = _parent;
			// A task's own line follows the lines added inside it, e.g. "Read: 40 ms" then "Load:
			// 6100 ms".
			Add($"{_name}: {_stopwatch.ElapsedMilliseconds} ms");
			if (_parent == null && _stopwatch.Elapsed > SlowTaskThreshold)
			{
				ApplicationLog.WriteWarning("Slow task " + string.Join("; ", Lines));
			}
		}
	}
}
