/*
 * Reads activities and their groups from an external calendar-like source for one timeline over a
 * local time window, and picks the reader for a source by name from the Autofac lifetime scope.
 * Readers are registered as named IExternalSourceActivityReader services, and
 * TimelineSourceRegistry resolves them lazily per lookup. Both result collections are dictionaries
 * keyed by the activity or group ID, so each ID appears at most once.
 */
using Autofac;

namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

public interface IExternalSourceActivityReader
{
	/// <summary>
	/// The window is given in local time together with the timezone offset, while the returned
	/// activities carry DateTimeOffset start and end times.
	/// </summary>
	Task<ExternalSourceActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime, TimeSpan timezoneOffset,
		CancellationToken cancellationToken);
}

public sealed record ExternalSourceActivity(string ActivityId, string GroupId, string Name, string Description, DateTimeOffset StartTime, DateTimeOffset EndTime);

public sealed record ExternalSourceGroup(string GroupId, string Name, string Color);

public sealed record ExternalSourceActivityReaderResult(Dictionary<string, ExternalSourceActivity> Activities, Dictionary<string, ExternalSourceGroup> Groups);

public class TimelineSourceRegistry
{
	private readonly ILifetimeScope _scope;

	public TimelineSourceRegistry(ILifetimeScope scope)
	{
		_scope = scope;
	}

	/// <summary>
	/// Yields null instead of throwing when the name is null or no reader is registered under it;
	/// checking IsRegisteredWithName first avoids the exception Autofac's ResolveNamed raises for
	/// an unknown name.
	/// </summary>
	public IExternalSourceActivityReader GetExternalSourceActivityReader(string sourceName) =>
		sourceName != null && _scope.IsRegisteredWithName<IExternalSourceActivityReader>(sourceName)
			? _scope.ResolveNamed<IExternalSourceActivityReader>(sourceName)
			: null;
}
