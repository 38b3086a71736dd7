/*
 * Reads and writes the server's single tag combination list and its source settings, each stored
 * as one document under key 0 in its own document database. Edits pass an authorization check and
 * an async lock, then read the current document, build an updated or new one, and create or update
 * it depending on whether it already carries a timestamp. Changing the source type or file path
 * clears the stored list through SaveAsync and then publishes a change event to the injected
 * observer. Reads for the current user narrow the list by the teams that the request's user
 * belongs to, through a shared cache.
 */
using System.Collections.Concurrent;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Server.TagCombinationLists;

public class TagCombinationListService
{
    private readonly TagCombinationListDocumentDatabases _tagCombinationListDocumentDatabases;
    private readonly TeamDatabase _teamDatabase;
    private readonly IAuthorizer _authorizer;
    private readonly RequestStore _requestStore;
    private readonly TagCombinationListCache _tagCombinationListCache;
    private readonly IObserver<TagCombinationListSourceSettingsChanged> _tagCombinationListSourceSettingsChangedObserver;
    /// <summary>
    /// Serializes the read-modify-write of the list document in SaveAsync; because the service is
    /// registered per lifetime scope, it only orders calls made on the same instance.
    /// </summary>
    private readonly AsyncLock _combinationListSyncRoot = new();
    /// <summary>
    /// Plays the same role for the source settings document; it is a separate lock from the list
    /// lock, so SetSourceSettingsAsync can call SaveAsync while holding it.
    /// </summary>
    private readonly AsyncLock _combinationSettingsSyncRoot = new();

    public TagCombinationListService(
        TagCombinationListDocumentDatabases tagCombinationListDocumentDatabases,
        TeamDatabase teamDatabase,
        IAuthorizer authorizer,
        RequestStore requestStore,
        TagCombinationListCache tagCombinationListCache,
        IObserver<TagCombinationListSourceSettingsChanged> tagCombinationListSourceSettingsChangedObserver)
    {
        _tagCombinationListDocumentDatabases = tagCombinationListDocumentDatabases;
        _teamDatabase = teamDatabase;
        _authorizer = authorizer;
        _requestStore = requestStore;
        _tagCombinationListCache = tagCombinationListCache;
        _tagCombinationListSourceSettingsChangedObserver = tagCombinationListSourceSettingsChangedObserver;
    }

    /// <summary>
    /// Returns null when no list document has been stored yet; no authorization check is made here.
    /// </summary>
    public async Task<TagCombinationListDocument?> GetAsync(CancellationToken cancellationToken)
    {
        return await _tagCombinationListDocumentDatabases.TagCombinationListDocumentDatabase
                                                                 .GetSingleAsync(0, cancellationToken)
                                                                 .ConfigureAwait(false);
    }

    public async Task<TagCombinationListDocument> SaveAsync(Dictionary<string[], string[]> tagCombinations,
                                                            CancellationToken cancellationToken)
    {
        // Checked before taking the lock, so an unauthorized caller never waits on or holds up
        // other writers.
        await _authorizer.AssertAuthorizationAsync(Operation.EditTagCombinationLists, cancellationToken);

        using var updateLock = await _combinationListSyncRoot.LockAsync(cancellationToken);

        var document = await _tagCombinationListDocumentDatabases.TagCombinationListDocumentDatabase
                                                                 .GetSingleAsync(0, cancellationToken)
                                                                 .ConfigureAwait(false);

        // Splits the incoming key/value pairs into a parsed form and an unparsed text form; both
        // are kept in the document.
        var (parsedTagCombinations, unparsedTagCombinations) = TagCombinationListServiceHelper.GetTagCombinations(tagCombinations);

        var newDocument = document != null
                                    ? TagCombinationListDocument.Update(document, parsedTagCombinations, unparsedTagCombinations)
                                    : TagCombinationListDocument.CreateNew(parsedTagCombinations, unparsedTagCombinations);

        // A document with no timestamp has not been stored yet and must be created; otherwise the
        // existing one is updated, and the stored result is returned.
        if (newDocument.Timestamp is null)
            return await _tagCombinationListDocumentDatabases.TagCombinationListDocumentDatabase.CreateAsync(newDocument, cancellationToken)
                                                             .ConfigureAwait(false);
        else
            return await _tagCombinationListDocumentDatabases.TagCombinationListDocumentDatabase.UpdateAsync(newDocument, cancellationToken)
                                                             .ConfigureAwait(false);
    }

    public async Task SetSourceSettingsAsync(TagCombinationListSourceSettings sourceSettings, CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.EditTagCombinationLists, cancellationToken).ConfigureAwait(false);

        using var updateLock = await _combinationSettingsSyncRoot.LockAsync(cancellationToken);

        var document = await _tagCombinationListDocumentDatabases.TagCombinationListSourceSettingsDocumentDatabase
                                                                 .GetSingleAsync(0, cancellationToken)
                                                                 .ConfigureAwait(false);

        // Read before the write so old and new values can be compared; with no stored document the
        // baseline is Default, which is Manual with no path.
        var existingSettings = document?.GetSettings() ?? TagCombinationListSourceSettings.Default;

        var newDocument = document != null
                                    ? TagCombinationListSourceSettingsDocument.Update(document,
                                                                                      sourceSettings.SourceType,
                                                                                      sourceSettings.SourceFilePath)
                                    : TagCombinationListSourceSettingsDocument.CreateNew(sourceSettings.SourceType,
                                                                                         sourceSettings.SourceFilePath);

        if (newDocument.Timestamp is null)
            _ = await _tagCombinationListDocumentDatabases.TagCombinationListSourceSettingsDocumentDatabase
                                                          .CreateAsync(newDocument, cancellationToken)
                                                          .ConfigureAwait(false);
        else
            _ = await _tagCombinationListDocumentDatabases.TagCombinationListSourceSettingsDocumentDatabase
                                                          .UpdateAsync(newDocument, cancellationToken)
                                                          .ConfigureAwait(false);

        // Example: stored Manual with a null path and new File "x" gives true; stored File "a" and
        // new File "a" gives false, so nothing further happens.
        var sourceSettingsChanged = existingSettings.SourceFilePath != sourceSettings.SourceFilePath
                                    || existingSettings.SourceType != sourceSettings.SourceType;

        // An empty dictionary gives empty combinations, so a source change wipes the list.
        // SaveAsync checks authorization again and takes the list lock, which nests inside the
        // settings lock.
        if (sourceSettingsChanged)
            _ = await SaveAsync(new Dictionary<string[], string[]>(), cancellationToken).ConfigureAwait(false);

        // Published only after the list is cleared, while the settings lock is still held, because
        // the using declaration lasts until the method returns.
        if (sourceSettingsChanged)
            _tagCombinationListSourceSettingsChangedObserver.OnNext(new TagCombinationListSourceSettingsChanged(sourceSettings));
    }

    public async Task<TagCombinationListSourceSettings> GetSourceSettingsAsync(CancellationToken cancellationToken)
    {
        var document = await _tagCombinationListDocumentDatabases.TagCombinationListSourceSettingsDocumentDatabase
                                                                 .GetSingleAsync(0, cancellationToken)
                                                                 .ConfigureAwait(false);

        // Rebuilds the settings from the stored type. Only File keeps the stored path, and an
        // unrecognised type falls back to Default.
        return document == null
                   ? TagCombinationListSourceSettings.Default
                   : document.SourceType switch
                   {
                       TagCombinationListSourceType.Manual  => TagCombinationListSourceSettings.Manual,
                       TagCombinationListSourceType.Service => TagCombinationListSourceSettings.Service,
                       TagCombinationListSourceType.File    => TagCombinationListSourceSettings.File(document.SourceFilePath!),
                       _                                    => TagCombinationListSourceSettings.Default
                   };
    }

    public async Task<(string Hash, string[]? TagCombinations)> GetAllTagCombinationsAsync(CancellationToken cancellationToken)
    {
        var document = await GetAsync(cancellationToken).ConfigureAwait(false);
        // When there is no stored document or no combinations, the cache's default pair is
        // returned, the same fallback that the per-user overload uses.
        if (document?.TagCombinations is null)
            return TagCombinationListCache.DefaultTagCombinationsWithHash;

        return TagCombinationListCache.TagCombinationsWithHash(document.TagCombinations);
    }

    /// <summary>
    /// Retrieves tag combinations for the current user.
    /// </summary>
    public async Task<(string Hash, string[]? TagCombinations)> GetCurrentUserTagCombinationsAsync(CancellationToken cancellationToken)
    {
        var document = await GetAsync(cancellationToken).ConfigureAwait(false);
        return await GetCurrentUserTagCombinationsAsync(document, cancellationToken)
                   .ConfigureAwait(false);
    }

    public async Task<(string Hash, string[]? TagCombinations)> GetCurrentUserTagCombinationsAsync(
        TagCombinationListDocument? tagCombinationListDocument,
        CancellationToken cancellationToken)
    {
        if (tagCombinationListDocument?.TagCombinations is null)
            return TagCombinationListCache.DefaultTagCombinationsWithHash;

        // Needs an authenticated request user; because of the null-forgiving operator, a missing
        // user throws here.
        var username = _requestStore.User!.Username;
        var userId = _requestStore.User!.UserId;

        // Loads all teams and keeps only those that list this user ID among their members.
        var userTeams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                   .Where(a => a.Members.Any(c => c.UserId == userId))
                   .ToArray();

        // The cache receives the document timestamp along with the user and teams. The factory
        // gathers the team names into a case-insensitive set for TagsParser.
        return _tagCombinationListCache.GetOrCacheValue(tagCombinationListDocument.Timestamp,
                                                        tagCombinationListDocument.TagCombinations,
                                                        username,
                                                        userId,
                                                        userTeams,
                                                        (a, c, d) => TagsParser.TagCombinations.GetForTeamOrUser(a, c,
                                                                                                                 d.Select(f => f.Name)
                                                                                                                     .ToHashSet(StringComparer.OrdinalIgnoreCase)));
    }
}
