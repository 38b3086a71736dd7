/*
 * Maps users and devices to screenshot folders and lists, sizes and deletes those folders. A
 * user's folder is the configured screenshots root plus the user id, and a device's folder is the
 * user folder plus the storage id. The root is read from the global settings on every call, so a
 * settings change applies to the next path built.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

public class ScreenshotUserService
{
	private readonly GlobalAppSettings _appSettings;

	public ScreenshotUserService(GlobalAppSettings appSettings)
	{
		_appSettings = appSettings;
	}

	public UserCaptureDirectory BuildUser(int userId) =>
		new(userId, Path.Combine(_appSettings.GetSnapshotForGlobalScope().GetScreenshotsSettings().GetAbsoluteDir(), userId.ToString()));

	/// <summary>
	/// Deletes the whole user tree recursively and logs only when it existed.
	/// </summary>
	public Task DeleteUserAsync(UserCaptureDirectory user, ScreenshotDeleteReason reason, CancellationToken cancellationToken)
	{
		if (Directory.Exists(user.Path))
		{
			Directory.Delete(user.Path, true);
			ApplicationLog.WriteInfo($"Screenshots of user {user.UserId} deleted ({reason}).");
		}

		return Task.CompletedTask;
	}
}

public class ScreenshotDeviceService
{
	private readonly GlobalAppSettings _appSettings;
	private readonly ScreenshotUserService _userService;

	public ScreenshotDeviceService(GlobalAppSettings appSettings, ScreenshotUserService userService)
	{
		_appSettings = appSettings;
		_userService = userService;
	}

	public DeviceCaptureDirectory BuildDevice(int userId, string storageId) => new(userId, storageId, Path.Combine(_userService.BuildUser(userId).Path, storageId));

	public Task<DeviceCaptureDirectory[]> GetDevicesAsync(CancellationToken cancellationToken)
	{
		var dir = _appSettings.GetSnapshotForGlobalScope().GetScreenshotsSettings().GetAbsoluteDir();
		// Only folders named by an integer count as users; since the path is rebuilt from the
		// number, a folder named 007 maps to folder 7 and is skipped unless that exists.
		var users = Directory.Exists(dir)
			? Directory.GetDirectories(dir).Select(a => int.TryParse(Path.GetFileName(a), out var userId) ? _userService.BuildUser(userId) : null).Where(a => a != null)
			: Enumerable.Empty<UserCaptureDirectory>();
		return GetDevicesAsync(users.ToArray(), cancellationToken);
	}

	/// <summary>
	/// Every subfolder of an existing user folder counts as a device, its name serving as the
	/// storage id.
	/// </summary>
	public Task<DeviceCaptureDirectory[]> GetDevicesAsync(UserCaptureDirectory[] users, CancellationToken cancellationToken) => Task.FromResult(users
		.Where(a => Directory.Exists(a.Path))
		.SelectMany(a => Directory.GetDirectories(a.Path).Select(d => new DeviceCaptureDirectory(a.UserId, Path.GetFileName(d), d)))
		.ToArray());

	/// <summary>
	/// Sums every file below the device folder, thumbnails included; a missing folder gives 0.
	/// </summary>
	public Task<long> GetDeviceSizeAsync(DeviceCaptureDirectory device, CancellationToken cancellationToken) => Task.FromResult(Directory.Exists(device.Path)
		? new DirectoryInfo(device.Path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(a => a.Length)
		: 0L);

	public Task DeleteDeviceAsync(DeviceCaptureDirectory device, ScreenshotDeleteReason reason, CancellationToken cancellationToken)
	{
		if (Directory.Exists(device.Path))
		{
			Directory.Delete(device.Path, true);
			ApplicationLog.WriteInfo($"Screenshots of user {device.UserId}, storage {device.StorageId} deleted ({reason}).");
		}

		return Task.CompletedTask;
	}
}
