using System.Globalization;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Timesheets;

/// <summary>The saved timesheets as documents of type "Timesheet", their id from the type's sequence, found by their owner.</summary>
public class TimesheetDatabase : ITimesheetDatabase, IDocumentDatabase
{
	private readonly DocumentDatabase _documentDatabase;

	public TimesheetDatabase(DocumentDatabase documentDatabase)
	{
		_documentDatabase = documentDatabase;
	}

	public Task<Timesheet[]> GetAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken) =>
		_documentDatabase.GetAsync<Timesheet>(DocumentQuery.All.WithIndex(ownerId.ToString(CultureInfo.InvariantCulture)), cancellationToken);

	public Task<Timesheet> SaveAsync(Timesheet timesheet, CancellationToken cancellationToken) => timesheet.TimesheetId == 0
		? _documentDatabase.CreateAsync(timesheet, cancellationToken)
		: _documentDatabase.UpdateAsync(timesheet, cancellationToken);

	public Task DeleteAsync(int timesheetId, CancellationToken cancellationToken) =>
		_documentDatabase.DeleteAsync<Timesheet>(DocumentQuery.All.WithIds(new[] { timesheetId.ToString(CultureInfo.InvariantCulture) }), cancellationToken);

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
