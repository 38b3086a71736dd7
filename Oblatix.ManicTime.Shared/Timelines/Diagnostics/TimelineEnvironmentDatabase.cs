/*
 * Stores device environments in the document database behind an in-memory immutable dictionary
 * that is loaded once. Reads go through LoadAsync, which fetches all documents on first use and
 * caches them. Writes go through SaveAsync, which holds a semaphore while it applies an update
 * function to the current entry. If the result differs, SaveAsync persists it and replaces the
 * cache entry. Each real change is then published to the saved observer as a before/after pair. A
 * result equal to the current entry returns without a write or a notification.
 */
using System.Collections.Immutable;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Timelines.Diagnostics;

public class TimelineEnvironmentDatabase : IDocumentDatabase
{
	private readonly DocumentDatabase _documentDatabase;
	private readonly IObserver<TimelineEnvironmentSaved> _saved;
	private readonly IObservable<TimelineEnvironmentSaved> _savedObservable;
	private readonly SemaphoreSlim _lock = new(1, 1);
	private ImmutableDictionary<string, TimelineEnvironment> _environments;

	public TimelineEnvironmentDatabase(DocumentDatabase documentDatabase, IObserver<TimelineEnvironmentSaved> saved, IObservable<TimelineEnvironmentSaved> savedObservable)
	{
		_documentDatabase = documentDatabase;
		_saved = saved;
		_savedObservable = savedObservable;
	}

	public IObservable<TimelineEnvironmentSaved> Observe() => _savedObservable;

	public async Task<TimelineEnvironment> GetAsync(string environmentId, CancellationToken cancellationToken) =>
		environmentId == null ? null : (await LoadAsync(cancellationToken).ConfigureAwait(false)).GetValueOrDefault(environmentId);

	public async Task<TimelineEnvironment[]> GetAllAsync(CancellationToken cancellationToken) =>
		(await LoadAsync(cancellationToken).ConfigureAwait(false)).Values.ToArray();

	/// <summary>
	/// With onlyIfMissing, any existing entry is kept. Otherwise an entry is kept only when all its
	/// environment key/value pairs match. A replacement keeps the stored display-name override.
	/// </summary>
	public Task<TimelineEnvironment> CreateOrUpdateSystemEnvironmentAsync(SystemEnvironment environment, CancellationToken cancellationToken, bool onlyIfMissing) =>
		SaveAsync(environment.EnvironmentId, a => a != null && (onlyIfMissing || IsSame(a.Environment, environment))
			? a
			: new TimelineEnvironment(Copy(environment), a?.DeviceDisplayName, DateTime.UtcNow), cancellationToken);

	/// <summary>
	/// When nothing is stored, this creates a bare environment that holds only the id. An entry
	/// whose name already matches is returned as it is.
	/// </summary>
	public Task<TimelineEnvironment> CreateOrUpdateDeviceDisplayNameAsync(string environmentId, string deviceDisplayName, CancellationToken cancellationToken) =>
		SaveAsync(environmentId, a => a?.DeviceDisplayName == deviceDisplayName && a != null
			? a
			: new TimelineEnvironment(a?.Environment ?? new SystemEnvironment { EnvironmentId = environmentId }, deviceDisplayName, DateTime.UtcNow), cancellationToken);

	private async Task<TimelineEnvironment> SaveAsync(string environmentId, Func<TimelineEnvironment, TimelineEnvironment> update, CancellationToken cancellationToken)
	{
		if (environmentId == null)
		{
			throw new ArgumentNullException(nameof(environmentId));
		}

		TimelineEnvironment before, after;
		await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			before = (await LoadAsync(cancellationToken).ConfigureAwait(false)).GetValueOrDefault(environmentId);
			after = update(before);
			// TimelineEnvironment is a record, so this compares by value. Returning the existing
			// entry, or an equal one, skips the write and the notification.
			if (after == before)
			{
				return after;
			}

			var document = new TimelineEnvironmentDto(environmentId, after.Environment, after.DeviceDisplayName, after.UpdatedUtcTime);
			// No cached entry means no stored document, so the document is created. Otherwise it
			// is updated.
			if (before == null)
			{
				await _documentDatabase.CreateAsync(document, cancellationToken).ConfigureAwait(false);
			}
			else
			{
				await _documentDatabase.UpdateAsync(document, cancellationToken).ConfigureAwait(false);
			}

			// LoadAsync above has filled _environments, and the cache entry changes only after the
			// store call returns.
			_environments = _environments.SetItem(environmentId, after);
		}
		finally
		{
			_lock.Release();
		}

		// Publishing happens after the lock is released, so a subscriber that saves again does not
		// wait on the semaphore this call held.
		_saved.OnNext(new TimelineEnvironmentSaved(environmentId, before, after));
		return after;
	}

	private async Task<ImmutableDictionary<string, TimelineEnvironment>> LoadAsync(CancellationToken cancellationToken)
	{
		var environments = _environments;
		if (environments == null)
		{
			var documents = await _documentDatabase.GetAsync<TimelineEnvironmentDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
			environments = documents.ToImmutableDictionary(a => a.EnvironmentId, a => new TimelineEnvironment(Copy(a.Environment), a.DeviceDisplayName, a.UpdatedUtcTime));
			// Two first loads running at once may both read the store. CompareExchange keeps
			// whichever dictionary was stored first, and every caller returns that one.
			environments = Interlocked.CompareExchange(ref _environments, environments, null) ?? environments;
		}

		return environments;
	}

	/// <summary>
	/// Copies the pairs into a new SystemEnvironment, so the cache does not share the caller's or
	/// the DTO's dictionary.
	/// </summary>
	private static SystemEnvironment Copy(IDictionary<string, string> values)
	{
		var environment = new SystemEnvironment();
		values.Each(a => environment[a.Key] = a.Value);
		return environment;
	}

	/// <summary>
	/// Equal when the counts match and every key of a has the same value in b, looked up with b's
	/// key comparer.
	/// </summary>
	private static bool IsSame(SystemEnvironment a, SystemEnvironment b) =>
		a.Count == b.Count && a.All(c => b.TryGetValue(c.Key, out var value) && value == c.Value);

	void IDocumentDatabase.Configure()
	{
		_documentDatabase.Configure(DocumentConfiguration
			.Create<TimelineEnvironmentDto>()
			.SetDocumentType("TimelineEnvironment")
			.SetId(a => a.EnvironmentId, isGenerated: false)
			.DisableSequence());
	}

	/// <summary>
	/// The stored document shape. The environment id serves as the document id and is supplied by
	/// the caller, not generated.
	/// </summary>
	public record TimelineEnvironmentDto(string EnvironmentId, Dictionary<string, string> Environment, string DeviceDisplayName, DateTime UpdatedUtcTime);
}
