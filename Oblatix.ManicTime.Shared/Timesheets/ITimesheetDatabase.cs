/*
 * Stores timesheets: lists one owner's timesheets, saves one and returns the stored copy, and
 * deletes by ID.
 */
namespace Oblatix.ManicTime.Shared.Timesheets;

public interface ITimesheetDatabase
{
	Task<Timesheet[]> GetAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken);

	Task<Timesheet> SaveAsync(Timesheet timesheet, CancellationToken cancellationToken);

	Task DeleteAsync(int timesheetId, CancellationToken cancellationToken);
}
