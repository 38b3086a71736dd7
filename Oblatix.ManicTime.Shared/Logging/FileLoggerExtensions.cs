/*
 * Registers a provider that appends Information and higher entries to name.log, placed in the
 * logging.dir setting or in Logs. Every logger it creates writes through the provider's Write,
 * whose lock keeps lines from interleaving. IO and access errors during a write are dropped.
 */
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Logging;

public static class FileLoggerExtensions
{
	public static ILoggingBuilder AddFileLogger(this ILoggingBuilder builder, GlobalAppSettings appSettings, string name)
	{
		var dir = Paths.GetAbsolutePath(appSettings.GetSnapshotForGlobalScope().Get<string>("logging.dir") ?? "Logs");
		return builder.AddProvider(new FileLoggerProvider(Path.Combine(dir, name + ".log")));
	}

	private class FileLoggerProvider : ILoggerProvider
	{
		private readonly string _path;
		private readonly object _syncRoot = new();

		public FileLoggerProvider(string path)
		{
			_path = path;
		}

		public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

		public void Dispose()
		{
		}

		private void Write(string line)
		{
			lock (_syncRoot)
			{
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
					File.AppendAllText(_path, line + Environment.NewLine);
				}
				catch (IOException)
				{
					// A log that cannot be written must not stop the server.
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
		}

		private class FileLogger : ILogger
		{
			private readonly FileLoggerProvider _provider;
			private readonly string _category;

			public FileLogger(FileLoggerProvider provider, string category)
			{
				_provider = provider;
				_category = category;
			}

			/// <summary>
			/// Scopes are not kept; returning null means nothing is tracked.
			/// </summary>
			public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

			public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

			public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
			{
				if (!IsEnabled(logLevel))
				{
					return;
				}
				// Each entry is local time to the millisecond, level, category and formatted
				// message. The full exception follows on the next lines when there is one.
				_provider.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {logLevel} {_category}: {formatter(state, exception)}{(exception == null ? "" : Environment.NewLine + exception)}");
			}
		}
	}
}
