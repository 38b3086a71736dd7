namespace Oblatix.ManicTime.Shared;

/// <summary>
/// SqlTimelineService throws this when a timeline changed since it was read, or when changes do not
/// follow its last change.
/// </summary>
public class ConcurrencyException : Exception
{
	public ConcurrencyException(string message, Exception innerException = null)
		: base(message, innerException)
	{
	}
}
