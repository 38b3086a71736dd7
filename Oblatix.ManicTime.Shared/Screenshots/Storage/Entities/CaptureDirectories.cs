/*
 * Pair a user, and for devices a storage id, with the folder holding their screenshots.
 */
namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

public sealed record UserCaptureDirectory(int UserId, string Path);

public sealed record DeviceCaptureDirectory(int? UserId, string StorageId, string Path);
