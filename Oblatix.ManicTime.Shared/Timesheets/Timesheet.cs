/*
 * Immutable timesheet definition stored as a document by TimesheetDatabase, which fills
 * TimesheetId from document metadata instead of serializing it; a TimesheetId of 0 means not yet
 * stored.
 */
namespace Oblatix.ManicTime.Shared.Timesheets;

public sealed record Timesheet
{
	public int TimesheetId { get; init; }

	public int OwnerId { get; init; }

	public string Name { get; init; }

	public int Type { get; init; }

	public string From { get; init; }

	public string To { get; init; }

	public int? TeamId { get; init; }

	public string[] UserIds { get; init; }

	public int TotalBy { get; init; }

	public string GroupBy { get; init; }

	public bool IncludeNotes { get; init; }

	public bool EnableRounding { get; init; }

	public bool NeverRoundToZero { get; init; }

	public double RoundAccuracyInSeconds { get; init; }

	public int RoundType { get; init; }

	public string Filter { get; init; }

	public string DaysOfWeek { get; init; }

	public string HoursOfDay { get; init; }

	public bool OnlyBillable { get; init; }

	/// <summary>
	/// The copy's owner index changes too, since TimesheetDatabase computes that index from
	/// OwnerId.
	/// </summary>
	public Timesheet WithOwnerId(int ownerId) => this with { OwnerId = ownerId };
}
