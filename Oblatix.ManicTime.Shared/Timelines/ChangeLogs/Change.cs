/*
 * Defines one change-log entry: its sequence, its create/update/delete kind, its entity type id,
 * its previous sequence and its JSON values.
 */
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public enum ChangeType
{
	Create,
	Update,
	Delete
}

public sealed record Change(int Sequence, ChangeType Type, int EntityTypeId, int? PreviousSequence, JObject Values);
