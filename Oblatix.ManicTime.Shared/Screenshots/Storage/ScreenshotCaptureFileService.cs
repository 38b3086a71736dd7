/*
 * Finds, reads, thumbnails and deletes screenshot files kept under root/user/storage/yyyy-MM-dd.
 * Every query calls GetCaptureFiles, which rescans the device folder, parses each file name and
 * sorts captures by CaptureFileKey.Compare. Nothing is cached, so range, nearest, next and
 * previous lookups see the files present at that moment. Folder paths come from
 * ScreenshotDeviceService, and each CaptureFile is rebuilt by ScreenshotStorageService from its
 * parsed name.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Screenshots.Helpers;
using Oblatix.ManicTime.Shared.Screenshots.SkiaSharp;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

public enum CaptureFileOrder
{
	KeyAscending,
	KeyDescending,
}

public class ScreenshotCaptureFileService
{
	private readonly ScreenshotStorageService _storageService;
	private readonly ScreenshotDeviceService _deviceService;

	public ScreenshotCaptureFileService(ScreenshotStorageService storageService, ScreenshotDeviceService deviceService)
	{
		_storageService = storageService;
		_deviceService = deviceService;
	}

	public Task<CaptureFilePath> GetScreenshotAsync(int userId, string storageId, DateTime date, string fileName, CancellationToken cancellationToken)
	{
		// Only the last component of the requested name is kept, and a path is returned only when
		// that name parses as a capture or thumbnail name and the file exists.
		var name = Path.GetFileName(fileName ?? "");
		var path = Path.Combine(_deviceService.BuildDevice(userId, storageId).Path, CaptureDirectoryHelper.GetFormattedDate(date.Date), name);
		var isCapture = name.EndsWith(CaptureFileHelper.FileExtension, StringComparison.OrdinalIgnoreCase) &&
			CaptureFileHelper.TryParseFileName(name, out _, out _, out _, out _, out _, out _, out _);
		return Task.FromResult(isCapture && File.Exists(path) ? new CaptureFilePath(path) : null);
	}

	/// <summary>
	/// Read-only asynchronous stream with an 80 KB buffer that lets others write or delete the file
	/// while it is open.
	/// </summary>
	public Task<Stream> OpenDownloadScreenshotStreamAsync(string path, CancellationToken cancellationToken) =>
		Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, true));

	public Task<CaptureFile[]> GetScreenshotsInRangeAsync(int userId, string storageId, DateTime from, DateTime to, CaptureFileOrder order,
		CancellationToken cancellationToken)
	{
		// from is inclusive and to exclusive on the key's local time; descending order reverses
		// the ascending list.
		var files = GetCaptureFiles(userId, storageId).Where(a => a.Key.LocalTime() >= from && a.Key.LocalTime() < to);
		return Task.FromResult((order == CaptureFileOrder.KeyAscending ? files : files.Reverse()).ToArray());
	}

	public Task<CaptureFile> GetSnapAtAsync(int userId, string storageId, DateTime time, CancellationToken cancellationToken)
	{
		var files = GetCaptureFiles(userId, storageId);
		// Takes the latest capture at or before time, else the earliest one; with no captures the
		// result is null.
		var file = files.LastOrDefault(a => a.Key.LocalTime() <= time) ?? files.FirstOrDefault();
		var size = file == null ? null : BitmapScalingHelper.GetImageSize(file.FilePath);
		// Width and Height come from the image header when readable, replacing the width parsed
		// from the name; otherwise Height stays null.
		return Task.FromResult(size == null ? file : file with { Key = file.Key with { Width = size.Value.Width, Height = size.Value.Height } });
	}

	/// <summary>
	/// Next and previous use strict key comparison over a full rescan of the device folder.
	/// </summary>
	public Task<CaptureFile> GetNextSnapAsync(CaptureFile file, CancellationToken cancellationToken) =>
		Task.FromResult(GetCaptureFiles(file.Key.UserId, file.Key.StorageId).FirstOrDefault(a => CaptureFileKey.Compare(a.Key, file.Key) > 0));

	public Task<CaptureFile> GetPreviousSnapAsync(CaptureFile file, CancellationToken cancellationToken) =>
		Task.FromResult(GetCaptureFiles(file.Key.UserId, file.Key.StorageId).LastOrDefault(a => CaptureFileKey.Compare(a.Key, file.Key) < 0));

	public Task<bool> EnsureThumbnailExistsAsync(CaptureFile file, CancellationToken cancellationToken)
	{
		// An existing thumbnail counts as success; otherwise one is created only when the capture
		// file exists.
		if (File.Exists(file.ThumbnailFilePath))
		{
			return Task.FromResult(true);
		}

		return Task.FromResult(File.Exists(file.FilePath) && BitmapScalingHelper.CreateThumbnail(file.FilePath, file.ThumbnailFilePath, BitmapScalingHelper.ThumbnailDefaultSize));
	}

	public Task DeleteCaptureFileAsync(CaptureFile file, ScreenshotDeleteReason reason, CancellationToken cancellationToken)
	{
		// File.Delete does nothing for a missing file, so a capture without a thumbnail is still
		// removed and logged.
		File.Delete(file.FilePath);
		File.Delete(file.ThumbnailFilePath);
		ApplicationLog.WriteInfo($"Screenshot {file.CaptureFileName} of user {file.Key.UserId}, storage {file.Key.StorageId} deleted ({reason}).");
		return Task.CompletedTask;
	}

	private CaptureFile[] GetCaptureFiles(int userId, string storageId)
	{
		var device = _deviceService.BuildDevice(userId, storageId);
		if (!Directory.Exists(device.Path))
		{
			return Array.Empty<CaptureFile>();
		}

		// Non-date folders, thumbnails and unparseable names are skipped. Rebuilding each
		// CaptureFile from its parsed fields gives its canonical path, so a file stays only if
		// that path exists; a capture in another day's folder, or with a number written as 007,
		// drops out.
		return Directory.GetDirectories(device.Path)
			.Where(a => CaptureDirectoryHelper.TryParseDate(Path.GetFileName(a), out _))
			.SelectMany(a => Directory.GetFiles(a, "*" + CaptureFileHelper.FileExtension))
			.Where(a => !CaptureFileHelper.IsThumbnail(a))
			.Select(a => CaptureFileHelper.TryParseFileName(Path.GetFileName(a), out var capturedAt, out var captureIndex, out var width, out var sequenceNumber,
				out var forceKeep, out var description, out _)
				? _storageService.CreateCaptureFile(userId, storageId, capturedAt, captureIndex, width, sequenceNumber, forceKeep, description)
				: null)
			.Where(a => a != null && File.Exists(a.FilePath))
			.OrderBy(a => a.Key, Comparer<CaptureFileKey>.Create(CaptureFileKey.Compare))
			.ToArray();
	}
}
