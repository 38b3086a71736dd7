namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

/// <summary>The folder of a user's screenshots: {screenshots dir}/{user id}.</summary>
public sealed record UserCaptureDirectory(int UserId, string Path);

/// <summary>The folder of the screenshots of one of a user's devices: {user's folder}/{storage id}.</summary>
public sealed record DeviceCaptureDirectory(int? UserId, string StorageId, string Path);
