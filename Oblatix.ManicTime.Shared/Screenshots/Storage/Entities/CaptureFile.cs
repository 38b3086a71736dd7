namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

/// <summary>What identifies a capture: its user and device folder, its time (with the client's offset), screen, size and upload sequence.</summary>
public sealed record CaptureFileKey(int UserId, string StorageId, DateTimeOffset CapturedAt, int CaptureIndex, int? Width, int? Height, long SequenceNumber)
{
	/// <summary>The client's clock time; a further screen's capture adds its index in milliseconds, so each capture has a time of its own.</summary>
	public DateTime LocalTime() => CapturedAt.DateTime.AddMilliseconds(CaptureIndex);

	/// <summary>By time, screen, then sequence.</summary>
	public static int Compare(CaptureFileKey a, CaptureFileKey b)
	{
		var result = a.LocalTime().CompareTo(b.LocalTime());
		result = result != 0 ? result : a.CaptureIndex.CompareTo(b.CaptureIndex);
		return result != 0 ? result : a.SequenceNumber.CompareTo(b.SequenceNumber);
	}
}

/// <summary>The folder of a day's captures in a device's folder: {device folder}/{yyyy-MM-dd}.</summary>
public sealed record DayCaptureDirectory(int UserId, string StorageId, DateTime Date, string Path);

/// <summary>A capture and its thumbnail, in their day's folder: {CaptureFileName}{FileExtension}, {ThumbnailFileName}{FileExtension}.</summary>
public sealed record CaptureFile(CaptureFileKey Key, DayCaptureDirectory CaptureDirectory, string CaptureFileName, string ThumbnailFileName, string FileExtension,
	bool ForceKeep, string Description)
{
	public string FilePath => System.IO.Path.Combine(CaptureDirectory.Path, CaptureFileName + FileExtension);

	public string ThumbnailFilePath => System.IO.Path.Combine(CaptureDirectory.Path, ThumbnailFileName + FileExtension);
}

/// <summary>The path of a stored capture or thumbnail file.</summary>
public sealed record CaptureFilePath(string Path);
