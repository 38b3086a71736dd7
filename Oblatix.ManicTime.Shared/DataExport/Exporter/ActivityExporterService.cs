using System.Globalization;
using System.Text;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.DataExport.Exporter;

public class ActivityExporterService
{
	public Task<ActivityExporter> OpenAsync(ExportDataSettings settings, string fileName, ExportType exportType, string timelineType, string baseTimelineType,
		bool includeDevice, CancellationToken cancellationToken)
	{
		// Overwrites any existing file and writes UTF-8 with a byte order mark.
		var writer = new StreamWriter(fileName, false, new UTF8Encoding(true));
		return Task.FromResult(new ActivityExporter(writer, settings, includeDevice));
	}
}

public sealed class ActivityExporter : IAsyncDisposable
{
	private readonly TextWriter _writer;
	private readonly ExportDataSettings _settings;
	private readonly bool _includeDevice;

	public ActivityExporter(TextWriter writer, ExportDataSettings settings, bool includeDevice)
	{
		_writer = writer;
		_settings = settings;
		_includeDevice = includeDevice;
	}

	public Task ExportHeaderAsync(CancellationToken cancellationToken) =>
		WriteRowAsync(new[] { "Name", "Start", "End", "Duration", "Device" }, cancellationToken);

	/// <summary>
	/// Returns false only when the activity ends at or before from. An activity starting at or
	/// after to returns true without writing a row. Times are compared on their DateTime part,
	/// without the offset.
	/// </summary>
	public async Task<bool> ExportActivityAsync(ActivityReportActivity activity, string device, DateTime from, DateTime? to, CancellationToken cancellationToken)
	{
		if (activity.EndTime.DateTime <= from)
		{
			return false;
		}

		if (to != null && activity.StartTime.DateTime >= to)
		{
			return true;
		}

		// Clips the activity to the window. Example: 08:00–10:00 with from 09:00 and to 09:30
		// gives the row 09:00–09:30, duration "0:30:00".
		var start = activity.StartTime.DateTime < from ? from : activity.StartTime.DateTime;
		var end = to != null && activity.EndTime.DateTime > to ? to.Value : activity.EndTime.DateTime;

		// Hours do not wrap at 24. Example: 26 h 5 min 3 s is written as "26:05:03".
		var duration = end > start ? end - start : TimeSpan.Zero;
		await WriteRowAsync(new[]
		{
			activity.Name, _settings.FormatDateTime(start), _settings.FormatDateTime(end),
			((int)duration.TotalHours).ToString(CultureInfo.InvariantCulture) + duration.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture), device,
		}, cancellationToken).ConfigureAwait(false);
		return true;
	}

	private Task WriteRowAsync(string[] values, CancellationToken cancellationToken)
	{
		var delimiter = _settings.CsvDelimiter;
		// Without device, the last column is dropped, including the header's "Device". Null values
		// become empty. Fields containing the delimiter, a quote, CR or LF are quoted, with inner
		// quotes doubled, so a"b becomes "a""b".
		var fields = (_includeDevice ? values : values[..^1]).Select(a => a ?? "")
			.Select(a => a.Contains(delimiter) || a.Contains('"') || a.Contains('\n') || a.Contains('\r') ? "\"" + a.Replace("\"", "\"\"") + "\"" : a);
		return _writer.WriteLineAsync(new StringBuilder(string.Join(delimiter, fields)), cancellationToken);
	}

	/// <summary>
	/// Flushes before disposing so buffered rows reach the file.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		await _writer.FlushAsync().ConfigureAwait(false);
		await _writer.DisposeAsync().ConfigureAwait(false);
	}
}
