/*
 * Builds and updates immutable screenshot records for one user and environment, along with a
 * mutable DTO that stores the two ids as a single slash-joined key. New records get the current
 * UTC time as their update time and a null Timestamp. CreateNew also draws a fresh GUID storage
 * id. Update makes a copy that keeps the identity fields and Timestamp, replaces the time and
 * sequence, and re-stamps the update time.
 */
using System;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Screenshots
{
    /// <summary>
    /// All properties are get-only, so any change goes through Update and produces a new instance.
    /// </summary>
    public class ScreenshotDocument
    {
        public string UserId { get; }
        public string EnvironmentId { get; }
        public string StorageId { get; }
        public DateTimeOffset ScreenshotTime { get; }
        public long Sequence { get; }
        public RandomSequence Timestamp { get; }
        public DateTime UpdatedUtcTime { get; }

        public ScreenshotDocument(string userId, string environmentId, string storageId, DateTimeOffset screenshotTime, long sequence, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            UserId = userId;
            EnvironmentId = environmentId;
            StorageId = storageId;
            ScreenshotTime = screenshotTime;
            Sequence = sequence;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        public static ScreenshotDocument CreateNew(string userId, string environmentId, DateTimeOffset screenshotTime, long sequence)
        {
            // Each call gets a new random GUID string, so two calls with the same arguments never
            // share a storage id.
            return CreateNewWithStorageId(userId, environmentId, Guid.NewGuid().ToString(), screenshotTime, sequence);
        }

        public static ScreenshotDocument CreateNewWithStorageId(string userId, string environmentId, string storageId, DateTimeOffset screenshotTime, long sequence)
        {
            // Timestamp starts as null for a new document.
            return new ScreenshotDocument(userId, environmentId, storageId, screenshotTime, sequence, null, DateTime.UtcNow);
        }

        public static ScreenshotDocument Update(ScreenshotDocument document, DateTimeOffset screenshotTime, long sequence)
        {
            // UserId, EnvironmentId, StorageId and Timestamp carry over from the old document, and
            // only the time, sequence and UpdatedUtcTime change.
            return new ScreenshotDocument(document.UserId, document.EnvironmentId, document.StorageId, screenshotTime, sequence, document.Timestamp, DateTime.UtcNow);
        }
    }

    public class ScreenshotDocumentDto
    {
        public string UserId { get; set; }
        public string EnvironmentId { get; set; }
        public string StorageId { get; set; }
        public long Sequence { get; set; }
        public DateTimeOffset ScreenshotTime { get; set; }
        public string Timestamp { get; set; }
        public DateTime UpdatedUtcTime { get; set; }

        public static string CreateComputedId(string userId, string environmentId)
        {
            // For example, user "u1" and environment "env2" give "u1/env2".
            return userId + "/" + environmentId;
        }

        public static string GetEnvironmentIdFromComputedId(string computedId)
        {
            return GetValueFromComputedId(computedId, 1);
        }

        public static string GetUserIdFromComputedId(string computedId)
        {
            return GetValueFromComputedId(computedId, 0);
        }

        private static string GetValueFromComputedId(string computedId, int index)
        {
            // The parse reverses CreateComputedId only when neither id contains '/'. "u1/env2"
            // splits into "u1" at index 0 and "env2" at index 1.
            return computedId.Split('/')[index];
        }
    }

    public class ScreenshotEnvironmentData
    {
        public string UserId { get; set; }
        public string StorageId { get; set; }
    }
}
