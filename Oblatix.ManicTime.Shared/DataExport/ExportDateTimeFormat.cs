using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DataExport;

/// <summary>How exported files write dates and times.</summary>
public enum ExportDateTimeFormat
{
	/// <summary>With the date and hour formats of the display settings.</summary>
	Custom,
	/// <summary>yyyy-MM-ddTHH:mm:ss</summary>
	Iso8601,
}

/// <summary>The settings of exported files (<c>export.*</c>).</summary>
public static class ExportAppSettingsExtensions
{
	public static string GetExportCsvDelimiter(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("export.csvDelimiter");

	public static void SetExportCsvDelimiter(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("export.csvDelimiter", value);

	public static ExportDateTimeFormat GetExportDateTimeFormat(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<ExportDateTimeFormat>("export.dateTimeFormat");

	public static void SetExportDateTimeFormat(this IGlobalAppSettingsUpdater updater, ExportDateTimeFormat value) => updater.Update("export.dateTimeFormat", value);
}
