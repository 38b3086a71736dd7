/*
 * Declares the built-in change-log schemas, each at version 1.0.0.0. Application, computer usage
 * and document schemas inherit from Group, and the tag schemas inherit from GroupList.
 */
namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public static class ChangeLogSchemas
{
	/// <summary>
	/// Base schemas must be declared before the schemas that use them, because static fields
	/// initialize in order and a later base would still be null.
	/// </summary>
	public static readonly ChangeLogSchema Group = Create("ManicTime/Generic/Group", null);

	public static readonly ChangeLogSchema GroupList = Create("ManicTime/Generic/GroupList", null);

	public static readonly ChangeLogSchema Application = Create("ManicTime/Applications", Group);
	public static readonly ChangeLogSchema ComputerUsage = Create("ManicTime/ComputerUsage", Group);
	public static readonly ChangeLogSchema Document = Create("ManicTime/Documents", Group);
	public static readonly ChangeLogSchema Tag = Create("ManicTime/Tags", GroupList);
	public static readonly ChangeLogSchema AutoTag = Create("ManicTime/AutoTags", GroupList);

	public static readonly ChangeLogSchema[] All = { Group, GroupList, Application, ComputerUsage, Document, Tag, AutoTag };

	/// <summary>
	/// Matches the exact name, case-sensitively. Returns null for an unknown name.
	/// </summary>
	public static ChangeLogSchema GetByName(string name) => All.FirstOrDefault(a => a.Type.Name == name);

	private static ChangeLogSchema Create(string name, ChangeLogSchema baseSchema) => new(new ChangeLogType(name, "1.0.0.0", baseSchema?.Type));
}
