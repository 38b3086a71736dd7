/*
 * Builds the CaptureFile for a capture from its fields, placing it in the day directory of the
 * device folder.
 */
using Oblatix.ManicTime.Shared.Screenshots.Helpers;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

public class ScreenshotStorageService
{
	private readonly ScreenshotDeviceService _deviceService;

	public ScreenshotStorageService(ScreenshotDeviceService deviceService)
	{
		_deviceService = deviceService;
	}

	public CaptureFile CreateCaptureFile(int userId, string storageId, DateTimeOffset capturedAt, int captureIndex, int width, long sequenceNumber, bool forceKeep,
		string description)
	{
		// The day is the capture's own clock date, ignoring the offset, matching the date written
		// in the file name.
		var day = capturedAt.Date;
		var directory = new DayCaptureDirectory(userId, storageId, day,
			Path.Combine(_deviceService.BuildDevice(userId, storageId).Path, CaptureDirectoryHelper.GetFormattedDate(day)));
		var name = CaptureFileHelper.CreateFileName(capturedAt, captureIndex, width, sequenceNumber, forceKeep, description);
		// Height is left null; the thumbnail name is the capture name plus .thumbnail and shares
		// the .jpg extension.
		return new CaptureFile(new CaptureFileKey(userId, storageId, capturedAt, captureIndex, width, null, sequenceNumber), directory, name,
			name + CaptureFileHelper.ThumbnailSuffix, CaptureFileHelper.FileExtension, forceKeep, description);
	}
}
