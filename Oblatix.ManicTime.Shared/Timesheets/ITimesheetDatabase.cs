namespace Oblatix.ManicTime.Shared.Timesheets;

/// <summary>The saved timesheet definitions.</summary>
public interface ITimesheetDatabase
{
	Task<Timesheet[]> GetAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken);

	/// <summary>Creates the timesheet (without an id) or replaces the one with its id; the timesheet as stored.</summary>
	Task<Timesheet> SaveAsync(Timesheet timesheet, CancellationToken cancellationToken);

	Task DeleteAsync(int timesheetId, CancellationToken cancellationToken);
}
