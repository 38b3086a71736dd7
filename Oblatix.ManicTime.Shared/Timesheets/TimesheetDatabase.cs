/*
 * Persists timesheets as "Timesheet" documents in DocumentDatabase, indexed and owned by the owner
 * ID written as an invariant-culture string. Listing and the update check filter by the
 * timesheet's owner, while delete filters by the signed-in user from the settings scopes.
 * Configure registers the mapping: the ID comes from document metadata and is not serialized into
 * the body.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Timesheets;

public class TimesheetDatabase : ITimesheetDatabase, IDocumentDatabase
{
	private readonly DocumentDatabase _documentDatabase;
	private readonly ISettingsScopesAccessor _settingsScopesAccessor;

	public TimesheetDatabase(DocumentDatabase documentDatabase, ISettingsScopesAccessor settingsScopesAccessor)
	{
		_documentDatabase = documentDatabase;
		_settingsScopesAccessor = settingsScopesAccessor;
	}

	// The signed-in user, whose stored settings are those of the scope ("User", id).
	private string CurrentOwnerId => _settingsScopesAccessor.Scopes?.LastOrDefault(a => a.Type == "User")?.Id;

	public Task<Timesheet[]> GetAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken) =>
		_documentDatabase.GetAsync<Timesheet>(DocumentQuery.All.WithIndex(ownerId.ToString(CultureInfo.InvariantCulture)), cancellationToken);

	public async Task<Timesheet> SaveAsync(Timesheet timesheet, CancellationToken cancellationToken)
	{
		// A zero ID means the timesheet is new; the returned copy gets its ID from the document
		// metadata through SetUpdateDocumentMetadata.
		if (timesheet.TimesheetId == 0)
			return await _documentDatabase.CreateAsync(timesheet, cancellationToken).ConfigureAwait(false);

		// Updates only when a document with this ID exists under the timesheet's own OwnerId; for
		// example, timesheet 7 sent with OwnerId 3 but stored under owner 5 finds nothing and
		// throws ConcurrencyException.
		if ((await _documentDatabase.GetAsync<Timesheet>(OwnersTimesheet(timesheet.TimesheetId, timesheet.OwnerId.ToString(CultureInfo.InvariantCulture)), cancellationToken).ConfigureAwait(false)).Length == 0)
			throw new ConcurrencyException($"Timesheet {timesheet.TimesheetId} not found");

		return await _documentDatabase.UpdateAsync(timesheet, cancellationToken).ConfigureAwait(false);
	}

	public Task DeleteAsync(int timesheetId, CancellationToken cancellationToken) =>
		_documentDatabase.DeleteAsync<Timesheet>(OwnersTimesheet(timesheetId, CurrentOwnerId), cancellationToken);

	private static DocumentQuery OwnersTimesheet(int timesheetId, string ownerId) =>
		DocumentQuery.All.WithIds(new[] { timesheetId.ToString(CultureInfo.InvariantCulture) }).WithIndex(ownerId);

	void IDocumentDatabase.Configure()
	{
		_documentDatabase.Configure(DocumentConfiguration.Create<Timesheet>()
			.SetDocumentType("Timesheet")
			.SetId(a => a.TimesheetId)
			.DoNotSerialize(a => a.TimesheetId)
			.SetOwner(a => a.OwnerId.ToString(CultureInfo.InvariantCulture))
			.SetComputedIndex(a => a.OwnerId.ToString(CultureInfo.InvariantCulture))
			.SetUpdateDocumentMetadata((a, metadata) => a with { TimesheetId = int.Parse(metadata.Id, CultureInfo.InvariantCulture) }));
	}
}
