namespace Oblatix.ManicTime.Shared;

/// <summary>The data changed since it was read (a stale version) or exists already; the web API answers 409.</summary>
public class ConcurrencyException : Exception
{
	public ConcurrencyException(string message, Exception innerException = null)
		: base(message, innerException)
	{
	}
}
