using Autofac;

namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>Reads a timeline whose source is outside the server (a plug-in's) live, for the day view.</summary>
public interface IExternalSourceActivityReader
{
	Task<ExternalSourceActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime, TimeSpan timezoneOffset,
		CancellationToken cancellationToken);
}

public sealed record ExternalSourceActivity(string ActivityId, string GroupId, string Name, string Description, DateTimeOffset StartTime, DateTimeOffset EndTime);

/// <summary>A group of an outside source; Color is RRGGBB.</summary>
public sealed record ExternalSourceGroup(string GroupId, string Name, string Color);

/// <summary>The activities and groups by their ids.</summary>
public sealed record ExternalSourceActivityReaderResult(Dictionary<string, ExternalSourceActivity> Activities, Dictionary<string, ExternalSourceGroup> Groups);

/// <summary>
/// The readers of the timeline sources: a plug-in module registers its reader under the source's name
/// (<c>builder.RegisterType&lt;ActivityReader&gt;().Named&lt;IExternalSourceActivityReader&gt;("ManicTime/Zoom")</c>).
/// </summary>
public class TimelineSourceRegistry
{
	private readonly ILifetimeScope _scope;

	public TimelineSourceRegistry(ILifetimeScope scope)
	{
		_scope = scope;
	}

	/// <summary>The reader of the source, null when no plug-in reads it.</summary>
	public IExternalSourceActivityReader GetExternalSourceActivityReader(string sourceName) =>
		sourceName != null && _scope.IsRegisteredWithName<IExternalSourceActivityReader>(sourceName)
			? _scope.ResolveNamed<IExternalSourceActivityReader>(sourceName)
			: null;
}
