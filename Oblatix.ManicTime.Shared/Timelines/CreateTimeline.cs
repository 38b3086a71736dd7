/*
 * Describes a request to create a timeline and provides factories for its kinds.
 * MasterWithActivitiesUpdateProtocol carries initial changes, device update state and a source id
 * map under update protocol V1, and uses the home environment as the created-from environment too.
 * ServerMaster uses V2 with a single-instance key, and leaves changes empty and device state and
 * the id map unset. External is a ServerMaster that also sets the source.
 */
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

public sealed record CreateTimeline
{
	public string TimelineKey { get; init; }
	public string SingleInstanceKey { get; init; }
	public int OwnerId { get; init; }
	public string Name { get; init; }
	public ChangeLogSchema Schema { get; init; }
	public TimelineProperty[] Properties { get; init; }
	public TimelineSource Source { get; init; }
	public TimelineUpdateProtocol UpdateProtocol { get; init; }
	public SystemEnvironment HomeEnvironment { get; init; }
	public SystemEnvironment CreatedFromEnvironment { get; init; }
	public DeviceUpdateState DeviceUpdateState { get; init; }

	/// <summary>
	/// Defaults to an empty array so that factories which set no changes still give a non-null
	/// array.
	/// </summary>
	public Change[] Changes { get; init; } = Array.Empty<Change>();

	public Dictionary<int, string> SourceIdMap { get; init; }

	public static CreateTimeline MasterWithActivitiesUpdateProtocol(string timelineKey, int ownerId, string name, ChangeLogSchema schema,
		Change[] changes, DeviceUpdateState deviceUpdateState, Dictionary<int, string> sourceIdMap, TimelineProperty[] timelineProperties,
		SystemEnvironment homeEnvironment) => new()
	{
		TimelineKey = timelineKey,
		OwnerId = ownerId,
		Name = name,
		Schema = schema,
		Changes = changes,
		DeviceUpdateState = deviceUpdateState,
		SourceIdMap = sourceIdMap,
		Properties = timelineProperties,
		UpdateProtocol = TimelineUpdateProtocol.V1,
		HomeEnvironment = homeEnvironment,
		CreatedFromEnvironment = homeEnvironment,
	};

	public static CreateTimeline ServerMaster(string timelineKey, string singleInstanceKey, SystemEnvironment homeEnvironment, int ownerId,
		string name, ChangeLogSchema schema, TimelineProperty[] timelineProperties, SystemEnvironment createdFromEnvironment) => new()
	{
		TimelineKey = timelineKey,
		SingleInstanceKey = singleInstanceKey,
		HomeEnvironment = homeEnvironment,
		OwnerId = ownerId,
		Name = name,
		Schema = schema,
		Properties = timelineProperties,
		UpdateProtocol = TimelineUpdateProtocol.V2,
		CreatedFromEnvironment = createdFromEnvironment,
	};

	/// <summary>
	/// A with-expression copies every ServerMaster field, so only Source differs.
	/// </summary>
	public static CreateTimeline External(string timelineKey, string singleInstanceKey, SystemEnvironment homeEnvironment, int ownerId,
		string name, ChangeLogSchema changeLogSchemaGroup, TimelineProperty[] timelineProperties, SystemEnvironment createdOnSystemEnvironment,
		TimelineSource source) =>
		ServerMaster(timelineKey, singleInstanceKey, homeEnvironment, ownerId, name, changeLogSchemaGroup, timelineProperties, createdOnSystemEnvironment)
			with { Source = source };
}
