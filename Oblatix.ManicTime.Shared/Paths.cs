/*
 * Resolves paths against the program's base directory; null stays null and absolute paths are only
 * normalized.
 */
namespace Oblatix.ManicTime.Shared;

public static class Paths
{
	public static string ApplicationDir => AppContext.BaseDirectory;

	public static string GetAbsolutePath(string path) => path == null ? null : Path.GetFullPath(path, ApplicationDir);
}
