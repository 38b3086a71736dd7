/*
 * Appends lines to a file whose name carries the current day from Clock.Now, so each day goes to
 * its own file. The name is rebuilt on every write.
 */
namespace Oblatix.ManicTime.Shared.Logging;

public class DailyRollingFile
{
	private readonly string _filePath;
	private readonly object _lock = new();

	public DailyRollingFile(string filePath)
	{
		_filePath = Paths.GetAbsolutePath(filePath);
	}

	public void WriteLine(string line)
	{
		var path = Path.Combine(Path.GetDirectoryName(_filePath)!,
			$"{Path.GetFileNameWithoutExtension(_filePath)}.{Clock.Now():yyyy-MM-dd}{Path.GetExtension(_filePath)}");
		// The lock orders writers within this instance only.
		lock (_lock)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			File.AppendAllText(path, line + Environment.NewLine);
		}
	}
}
