/*
 * Maps change log schemas to report group types and back. Group list schemas, including types
 * derived directly from the group list type, give Tag. Document schemas give Website or Title,
 * computer usage gives ComputerUsage, and any other schema gives Firm.
 */
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Reporting;

public static class ReportGroupTypeMap
{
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
			// The match ignores case and looks anywhere in the text, so "WebPage" gives Website; a
			// null group type gives Title.
			return groupType != null && groupType.Contains("web", StringComparison.OrdinalIgnoreCase) ? ReportGroupType.Website : ReportGroupType.Title;
		}

		return schema.Type.Name == ChangeLogSchemas.ComputerUsage.Type.Name ? ReportGroupType.ComputerUsage : ReportGroupType.Firm;
	}

	/// <summary>
	/// This is not an exact inverse: Title and Website share the document schema, and Category and
	/// every type above it throw.
	/// </summary>
	public static string GetSchemaName(ReportGroupType reportGroupType) => reportGroupType switch
	{
		ReportGroupType.Application => ChangeLogSchemas.Application.Type.Name,
		ReportGroupType.Title or ReportGroupType.Website => ChangeLogSchemas.Document.Type.Name,
		ReportGroupType.Firm => ChangeLogSchemas.Group.Type.Name,
		ReportGroupType.Tag => ChangeLogSchemas.Tag.Type.Name,
		_ => throw new ArgumentOutOfRangeException(nameof(reportGroupType), reportGroupType, "No schema holds groups of this type."),
	};

	public static bool IsGroupListSchema(ChangeLogSchema schema) =>
		schema.Type.Name == ChangeLogSchemas.GroupList.Type.Name || schema.Type.BaseType?.Name == ChangeLogSchemas.GroupList.Type.Name;
}
