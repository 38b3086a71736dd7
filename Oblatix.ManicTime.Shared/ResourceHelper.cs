/*
 * Reads an embedded text resource by its full manifest name from the first non-dynamic loaded
 * assembly holding it, throwing InvalidOperationException when none does.
 */
using System.Reflection;

namespace Oblatix.ManicTime.Shared;

public static class ResourceHelper
{
	public static string GetStringResourceByFullName(string fullName)
	{
		var assembly = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).FirstOrDefault(a => a.GetManifestResourceNames().Contains(fullName))
			?? throw new InvalidOperationException($"Resource {fullName} not found.");
		using var reader = new StreamReader(assembly.GetManifestResourceStream(fullName)!);
		return reader.ReadToEnd();
	}
}
