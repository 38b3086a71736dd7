namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>A type of change log content ("ManicTime/Applications"), its version and the type it derives from.</summary>
public sealed record ChangeLogType(string Name, string Version, ChangeLogType BaseType);

/// <summary>What the changes of a timeline describe.</summary>
public sealed record ChangeLogSchema(ChangeLogType Type)
{
	/// <summary>A schema of its own name that derives from this one (a generic timeline such as a plug-in's).</summary>
	public ChangeLogSchema CreateInherited(string name, Version version) => new(new ChangeLogType(name, version.ToString(), Type));
}

/// <summary>The kinds of entity that timeline changes create, update and delete.</summary>
public static class EntityTypes
{
	public const int Activity = 1;
	public const int Group = 2;
	public const int GroupList = 3;
	public const int Folder = 4;
}
