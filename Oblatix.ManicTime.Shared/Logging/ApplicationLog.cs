/*
 * Process-wide static logger that writes nothing until SetLogger is called. Passing a null factory
 * reverts to the no-op logger.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.ManicTime.Shared.Logging;

public static class ApplicationLog
{
	private static ILogger _logger = NullLogger.Instance;

	public static void SetLogger(ILoggerFactory loggerFactory)
	{
		_logger = loggerFactory?.CreateLogger("ManicTime") ?? NullLogger.Instance;
	}

	public static void WriteInfo(string message) => _logger.LogInformation(message);

	/// <summary>
	/// The text is formatted with the current culture before it reaches the logger.
	/// </summary>
	public static void WriteInfo(string format, params object[] args) => _logger.LogInformation(string.Format(format, args));

	public static void WriteWarning(string message) => _logger.LogWarning(message);

	public static void WriteError(string message) => _logger.LogError(message);

	public static void WriteError(Exception exception) => _logger.LogError(exception, exception.Message);
}
