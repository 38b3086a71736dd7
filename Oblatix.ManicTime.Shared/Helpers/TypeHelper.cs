/*
 * True when the type can be assigned to TInterface, including TInterface itself.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class TypeHelper
{
	public static bool ImplementsInterface<TInterface>(this Type type) => typeof(TInterface).IsAssignableFrom(type);
}
