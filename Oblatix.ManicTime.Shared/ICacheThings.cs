namespace Oblatix.ManicTime.Shared;

/// <summary>A service that caches what it reads; disabling the cache clears it.</summary>
public interface ICacheThings
{
	void EnableCache(bool enabled);
}
