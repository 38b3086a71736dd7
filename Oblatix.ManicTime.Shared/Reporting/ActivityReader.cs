/*
 * Holds the ordering options for enumerating activities: an immutable pair of the time field to
 * sort on, start or end, and its direction.
 */
namespace Oblatix.ManicTime.Shared.Reporting;

public class ActivityReader
{
	public enum EnumerateActivitiesOrderField
	{
		StartTime,
		EndTime,
	}

	public enum EnumerateActivitiesOrderDirection
	{
		Ascending,
		Descending,
	}

	public class EnumerateActivitiesOrder
	{
		public EnumerateActivitiesOrder(EnumerateActivitiesOrderField field, EnumerateActivitiesOrderDirection direction)
		{
			Field = field;
			Direction = direction;
		}

		public EnumerateActivitiesOrderField Field { get; }

		public EnumerateActivitiesOrderDirection Direction { get; }
	}
}
