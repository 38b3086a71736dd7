/*
 * Reports on and deletes screenshot data held in two places: documents in the screenshots database
 * and capture directories held by the device service. Both are matched on user id and storage id.
 * GetAllScreenshotEnvironmentData merges the two sources into distinct (user, storage) pairs, so a
 * pair found in only one source still gets a diagnostics row or a delete. The delete methods pass
 * each pair to DeleteScreenshotsFolderAndDocumentAsync, which removes the device folder and then
 * the database document. They hold a keyed async lock while doing so, and the key they use differs
 * from method to method.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotsDiagnosticsService
{
    private readonly Oblatix.ManicTime.Shared.Screenshots.Storage.ScreenshotDeviceService _screenshotDeviceService;
    private readonly Oblatix.ManicTime.Shared.Screenshots.Storage.ScreenshotUserService _screenshotUserService;
    private readonly ScreenshotsDatabase _screenshotsDatabase;
    /// <summary>
    /// Keyed lock around deletes: a fixed name for the full purge, an environment id, a user id, or
    /// the computed id of a user and environment pair.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new(true);

	public ScreenshotsDiagnosticsService(
        Oblatix.ManicTime.Shared.Screenshots.Storage.ScreenshotDeviceService screenshotDeviceService, 
        Oblatix.ManicTime.Shared.Screenshots.Storage.ScreenshotUserService screenshotUserService,  
        ScreenshotsDatabase screenshotsDatabase)
    {
        _screenshotDeviceService = screenshotDeviceService;
        _screenshotUserService = screenshotUserService;
        _screenshotsDatabase = screenshotsDatabase;
    }

    /// <summary>
    /// A null userIds reads every document and every device; otherwise only those users are read.
    /// One row is built per merged pair. DatabaseId, DeviceSystemName and the times stay null when
    /// no document matches. Dir is empty and Usage is 0 when no directory matches. Any user id that
    /// is not an integer makes int.Parse throw.
    /// </summary>
    public async Task<ScreenshotsDiagnosticsViewModel[]> GetScreenshotsDiagnosticsAsync(
        string[]? userIds, 
        Func<string, string> getDeviceSystemName, 
        Dictionary<int, ServerUser> allUsers,
        CancellationToken cancellationToken)
    {
        ScreenshotDocument[] screenshotDocuments;
        DeviceCaptureDirectory[] captureDirsByStorageId;

        if (userIds == null)
        {
            screenshotDocuments = await _screenshotsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            captureDirsByStorageId = await _screenshotDeviceService.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var yieldedDocuments = new List<ScreenshotDocument>();
            // Sends the ids to the database in parts from Batch(100) instead of in a single call.
            // For 250 ids this makes three queries, which are appended in order.
            foreach (var userIdsPart in userIds.Batch(100))
            {
                yieldedDocuments.AddRange(await _screenshotsDatabase.GetByUsersAsync(
                        userIdsPart,
                        cancellationToken)
                    .ConfigureAwait(false));
            }
            screenshotDocuments = yieldedDocuments.ToArray();
            captureDirsByStorageId = await _screenshotDeviceService.GetDevicesAsync(
                userIds.Select(a => _screenshotUserService.BuildUser(int.Parse(a))).ToArray(),
                cancellationToken).ConfigureAwait(false);
        }

        var screenshotEnvironmentData = GetAllScreenshotEnvironmentData(screenshotDocuments, captureDirsByStorageId);
        
        var diagnosticsViewModels = new List<ScreenshotsDiagnosticsViewModel>();
        
        foreach (var screenshotEnvironmentDataItem in screenshotEnvironmentData)
        {
            // The directory's integer UserId is turned into a string for the comparison; the
            // pair's UserId was also formatted from an int, so the two forms agree.
            var captureDir = captureDirsByStorageId.FirstOrDefault(
                a => a.UserId.ToString() == screenshotEnvironmentDataItem.UserId
                     && a.StorageId == screenshotEnvironmentDataItem.StorageId);

            var dbEntry = screenshotDocuments.FirstOrDefault(
                a => a.UserId == screenshotEnvironmentDataItem.UserId 
                     && a.StorageId == screenshotEnvironmentDataItem.StorageId);

            // Usage is awaited inside the loop, so device sizes are computed one row at a time.
            diagnosticsViewModels.Add(
                new ScreenshotsDiagnosticsViewModel
                {
                    DatabaseId = dbEntry?.EnvironmentId,
                    UserId = screenshotEnvironmentDataItem.UserId,
                    StorageId = screenshotEnvironmentDataItem.StorageId,
                    Dir = captureDir?.Path ?? string.Empty,
                    DeviceSystemName = dbEntry?.EnvironmentId != null
                        ? getDeviceSystemName(dbEntry.EnvironmentId)
                        : null,
                    ScreenshotTime = dbEntry?.ScreenshotTime,
                    UpdatedUtcTime = dbEntry?.UpdatedUtcTime,
                    Username = allUsers.ContainsKey(int.Parse(screenshotEnvironmentDataItem.UserId)) ? allUsers[int.Parse(screenshotEnvironmentDataItem.UserId)].DisplayName : null,
                    Usage = captureDir == null ? 0 : await _screenshotDeviceService.GetDeviceSizeAsync(captureDir, cancellationToken).ConfigureAwait(false)
                });
        }

        return diagnosticsViewModels.ToArray();
    }

    /// <summary>
    /// Removes every merged pair across all users and storages. The data is read before the lock is
    /// taken, so the lock covers only the deletes.
    /// </summary>
    public async Task DeleteScreenshotsAsync(CancellationToken cancellationToken)
    {
        var screenshotDocuments = await _screenshotsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var captureDirsByStorageId = (await _screenshotDeviceService.GetDevicesAsync(cancellationToken).ConfigureAwait(false)).ToArray();

        var screenshotEnvironmentData = GetAllScreenshotEnvironmentData(screenshotDocuments, captureDirsByStorageId);

        using var _ = await _updateLock.LockAsync("ScreenshotDocuments", cancellationToken).ConfigureAwait(false);

        foreach (var screenshotEnvironmentDataItem in screenshotEnvironmentData)
        {
            // Matches on StorageId alone; SingleOrDefault throws if two documents share a storage
            // id.
            var dbEntry = screenshotDocuments.SingleOrDefault(a => a.StorageId == screenshotEnvironmentDataItem.StorageId);
            await DeleteScreenshotsFolderAndDocumentAsync(
                screenshotEnvironmentDataItem.UserId,
                screenshotEnvironmentDataItem.StorageId, 
                dbEntry?.EnvironmentId, 
                cancellationToken).ConfigureAwait(false);
            
        }
    }

    /// <summary>
    /// Documents are filtered to the environment after loading them all. The directory list is
    /// empty, so only pairs that have a document are deleted, each with this environment id.
    /// </summary>
    public async Task DeleteScreenshotsAsync(string environmentId, CancellationToken cancellationToken)
    {
        var screenshotDocuments = (await _screenshotsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.EnvironmentId == environmentId).ToArray();
        var captureDirsByStorageId = Array.Empty<DeviceCaptureDirectory>();

        var screenshotEnvironmentData = GetAllScreenshotEnvironmentData(screenshotDocuments, captureDirsByStorageId);

        using var _ = await _updateLock.LockAsync(environmentId, cancellationToken).ConfigureAwait(false);

        foreach (var screenshotEnvironmentDataItem in screenshotEnvironmentData)
        {
            await DeleteScreenshotsFolderAndDocumentAsync(
                screenshotEnvironmentDataItem.UserId,
                screenshotEnvironmentDataItem.StorageId,
                environmentId,
                cancellationToken).ConfigureAwait(false);

        }
    }

    /// <summary>
    /// Deletes each of the user's pairs while holding the lock on the user id. It then deletes the
    /// user's folder through DeleteUserAsync after the lock is released.
    /// </summary>
    public async Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var screenshotDocuments = (await _screenshotsDatabase.GetByUserAsync(userId, cancellationToken).ConfigureAwait(false)).ToArray();
        var userDir = _screenshotUserService.BuildUser(int.Parse(userId));
        var captureDirsByStorageId = (await _screenshotDeviceService.GetDevicesAsync(new[] { userDir }, cancellationToken).ConfigureAwait(false)).ToArray();
        var screenshotEnvironmentData = GetAllScreenshotEnvironmentData(screenshotDocuments, captureDirsByStorageId);

        using (await _updateLock.LockAsync(userId, cancellationToken).ConfigureAwait(false))
        {
            foreach (var screenshotEnvironmentDataItem in screenshotEnvironmentData)
            {
                var dbEntry = screenshotDocuments.SingleOrDefault(a => a.StorageId == screenshotEnvironmentDataItem.StorageId);
                await DeleteScreenshotsFolderAndDocumentAsync(
                    screenshotEnvironmentDataItem.UserId, 
                    screenshotEnvironmentDataItem.StorageId, 
                    dbEntry?.EnvironmentId, 
                    cancellationToken).ConfigureAwait(false);
            }
        }

        await _screenshotUserService.DeleteUserAsync(userDir, default, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// When a user is created, first removes any screenshot folders and documents already stored
    /// under that user id.
    /// </summary>
    public Task HandleUserCreatedAsync(int userId, CancellationToken cancellationToken) => DeleteScreenshotsForUserAsync(userId.ToString(), cancellationToken);

    /// <summary>
    /// When no document exists for the user and environment, all three arguments are null and the
    /// helper deletes nothing.
    /// </summary>
    public async Task DeleteScreenshotsAsync(string userId, string environmentId, CancellationToken cancellationToken)
    {
        var computedId = ScreenshotDocumentDto.CreateComputedId(userId, environmentId);

        using var _ = await _updateLock.LockAsync(computedId, cancellationToken).ConfigureAwait(false);

        var screenshotDocument = await _screenshotsDatabase.GetAsync(userId, environmentId, cancellationToken).ConfigureAwait(false);

        await DeleteScreenshotsFolderAndDocumentAsync(
            screenshotDocument?.UserId, 
            screenshotDocument?.StorageId, 
            screenshotDocument?.EnvironmentId,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Skips the database lookup and uses the given storage id directly, so the folder is removed
    /// even when no document exists.
    /// </summary>
    public async Task DeleteScreenshotFolderAsync(string userId, string environmentId, string storageId, CancellationToken cancellationToken)
    {
        var computedId = ScreenshotDocumentDto.CreateComputedId(userId, environmentId);

        using var _ = await _updateLock.LockAsync(computedId, cancellationToken).ConfigureAwait(false);

        await DeleteScreenshotsFolderAndDocumentAsync(userId, storageId, environmentId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Anonymous objects compare by value, so Union and Distinct remove repeated pairs. The
    /// document's UserId is cast to int? so its anonymous type matches the directory one. For
    /// example, documents (5,"A") and directories (5,"A") and (5,"B") give the two pairs (5,"A")
    /// and (5,"B").
    /// </summary>
    private ScreenshotEnvironmentData[] GetAllScreenshotEnvironmentData(ScreenshotDocument[] documents, DeviceCaptureDirectory[] captureDirs)
    {
        return documents
            .Select(d => new
            {
                UserId = (int?)int.Parse(d.UserId),
                d.StorageId
            })
            .Union(captureDirs.Select(f => new
            {
                f.UserId,
                f.StorageId
            }))
            .Distinct()
            .Select(g => new ScreenshotEnvironmentData { UserId = g.UserId.ToString(), StorageId = g.StorageId })
            .ToArray();
    }

    /// <summary>
    /// The folder is deleted only when storageId is set, and the document only when environmentId
    /// is set; either step can run alone. The delete reason is always Unknown. A null userId
    /// reaching the folder branch makes int.Parse throw.
    /// </summary>
    private async Task DeleteScreenshotsFolderAndDocumentAsync(string? userId, string? storageId, string? environmentId, CancellationToken cancellationToken)
    {
        if (storageId != null)
        {
            await _screenshotDeviceService
                .DeleteDeviceAsync(
                    _screenshotDeviceService.BuildDevice(int.Parse(userId), storageId),
                    ScreenshotDeleteReason.Unknown,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (environmentId != null)
        {
            await _screenshotsDatabase.DeleteAsync(userId, environmentId, cancellationToken).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// One diagnostics row per merged pair; its nullable fields show which source lacked the pair.
/// </summary>
public class ScreenshotsDiagnosticsViewModel
{
    public string? DatabaseId { get; set; }
    public string? UserId { get; set; }
    public string? StorageId { get; set; }
    public string? Username { get; set; }
    public string? DeviceSystemName { get; set; }
    public string Dir { get; set; } = null!;
    public DateTimeOffset? ScreenshotTime { get; set; }
    public DateTime? UpdatedUtcTime { get; set; }
    public long Usage { get; set; }
}
