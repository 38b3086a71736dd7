/*
 * Defines the export date-time format choice and typed accessors for the export settings under
 * "export." keys. A missing dateTimeFormat reads as Custom, the zero value of the enum, not as
 * Iso8601.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DataExport;

public enum ExportDateTimeFormat
{
	Custom,
	Iso8601,
}

public static class ExportAppSettingsExtensions
{
	public static string GetExportCsvDelimiter(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("export.csvDelimiter");

	public static void SetExportCsvDelimiter(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("export.csvDelimiter", value);

	public static ExportDateTimeFormat GetExportDateTimeFormat(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<ExportDateTimeFormat>("export.dateTimeFormat");

	public static void SetExportDateTimeFormat(this IGlobalAppSettingsUpdater updater, ExportDateTimeFormat value) => updater.Update("export.dateTimeFormat", value);
}
