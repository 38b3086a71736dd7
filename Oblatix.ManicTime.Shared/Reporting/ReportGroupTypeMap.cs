using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>The report group type of a timeline's groups, from its schema.</summary>
public static class ReportGroupTypeMap
{
	/// <summary>
	/// Group lists (tags, schemas derived from the generic group list): Tag; applications: Application; documents: Website
	/// when the group's type names a web site, else Title; computer usage: ComputerUsage; the groups of the other schemas: Firm.
	/// </summary>
	public static ReportGroupType GetReportGroupType(ChangeLogSchema schema, string groupType)
	{
		if (IsGroupListSchema(schema))
		{
			return ReportGroupType.Tag;
		}

		if (schema.Type.Name == ChangeLogSchemas.Application.Type.Name)
		{
			return ReportGroupType.Application;
		}

		if (schema.Type.Name == ChangeLogSchemas.Document.Type.Name)
		{
			return groupType != null && groupType.Contains("web", StringComparison.OrdinalIgnoreCase) ? ReportGroupType.Website : ReportGroupType.Title;
		}

		return schema.Type.Name == ChangeLogSchemas.ComputerUsage.Type.Name ? ReportGroupType.ComputerUsage : ReportGroupType.Firm;
	}

	/// <summary>
	/// The name of the schema whose timelines hold groups of the type (the one that <see cref="GetReportGroupType"/> maps back
	/// to it): server folders know a group by it and by its key hash.
	/// </summary>
	public static string GetSchemaName(ReportGroupType reportGroupType) => reportGroupType switch
	{
		ReportGroupType.Application => ChangeLogSchemas.Application.Type.Name,
		ReportGroupType.Title or ReportGroupType.Website => ChangeLogSchemas.Document.Type.Name,
		ReportGroupType.Firm => ChangeLogSchemas.Group.Type.Name,
		ReportGroupType.Tag => ChangeLogSchemas.Tag.Type.Name,
		_ => throw new ArgumentOutOfRangeException(nameof(reportGroupType), reportGroupType, "No schema holds groups of this type."),
	};

	/// <summary>Whether the timeline's activities belong to group lists (tags) rather than to single groups.</summary>
	public static bool IsGroupListSchema(ChangeLogSchema schema) =>
		schema.Type.Name == ChangeLogSchemas.GroupList.Type.Name || schema.Type.BaseType?.Name == ChangeLogSchemas.GroupList.Type.Name;
}
