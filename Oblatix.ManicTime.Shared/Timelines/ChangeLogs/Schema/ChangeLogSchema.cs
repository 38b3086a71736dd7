/*
 * Describes change-log types as named, versioned records that may chain to a base type.
 * EntityTypes gives the numeric entity ids used in changes.
 */
namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public sealed record ChangeLogType(string Name, string Version, ChangeLogType BaseType);

public sealed record ChangeLogSchema(ChangeLogType Type)
{
	/// <summary>
	/// The new type's base is this schema's type, and the version is stored as its string form.
	/// </summary>
	public ChangeLogSchema CreateInherited(string name, Version version) => new(new ChangeLogType(name, version.ToString(), Type));
}

public static class EntityTypes
{
	public const int Activity = 1;
	public const int Group = 2;
	public const int GroupList = 3;
	public const int Folder = 4;
}
