/*
 * Identifies a screenshot and orders captures; CaptureFile adds the day directory and file names
 * and builds full paths from them.
 */
namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

public sealed record CaptureFileKey(int UserId, string StorageId, DateTimeOffset CapturedAt, int CaptureIndex, int? Width, int? Height, long SequenceNumber)
{
	/// <summary>
	/// Uses the capture's own clock time, ignoring the offset, plus the capture index in
	/// milliseconds, so index 2 of a second sorts 2 ms after index 0.
	/// </summary>
	public DateTime LocalTime() => CapturedAt.DateTime.AddMilliseconds(CaptureIndex);

	/// <summary>
	/// Orders by that local time, then capture index, then sequence number.
	/// </summary>
	public static int Compare(CaptureFileKey a, CaptureFileKey b)
	{
		var result = a.LocalTime().CompareTo(b.LocalTime());
		result = result != 0 ? result : a.CaptureIndex.CompareTo(b.CaptureIndex);
		return result != 0 ? result : a.SequenceNumber.CompareTo(b.SequenceNumber);
	}
}

public sealed record DayCaptureDirectory(int UserId, string StorageId, DateTime Date, string Path);

public sealed record CaptureFile(CaptureFileKey Key, DayCaptureDirectory CaptureDirectory, string CaptureFileName, string ThumbnailFileName, string FileExtension,
	bool ForceKeep, string Description)
{
	public string FilePath => System.IO.Path.Combine(CaptureDirectory.Path, CaptureFileName + FileExtension);

	public string ThumbnailFilePath => System.IO.Path.Combine(CaptureDirectory.Path, ThumbnailFileName + FileExtension);
}

public sealed record CaptureFilePath(string Path);
