using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public enum ChangeType
{
	Create,
	Update,
	Delete
}

/// <summary>
/// One change of a timeline's content: an entity (<see cref="Schema.EntityTypes"/>) created, updated or deleted.
/// An entity is named by the sequence of its latest change: a created entity by its own change's sequence, an
/// updated or deleted one by <see cref="PreviousSequence"/>; values refer to other entities the same way.
/// </summary>
public sealed record Change(int Sequence, ChangeType Type, int EntityTypeId, int? PreviousSequence, JObject Values);
