/*
 * Why screenshots were deleted; the delete methods write it into their log entries.
 */
namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Events;

public enum ScreenshotDeleteReason
{
	Unknown,
	UserInitiated,
}
