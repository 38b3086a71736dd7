/*
 * Lets a component switch its cache on or off.
 */
namespace Oblatix.ManicTime.Shared;

public interface ICacheThings
{
	void EnableCache(bool enabled);
}
