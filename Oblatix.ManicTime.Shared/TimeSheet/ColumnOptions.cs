namespace Oblatix.ManicTime.Shared.TimeSheet;

public enum ColumnType
{
	AllTags,
	TagLevel1,
	TagLevel2,
	TagLevel3,
	TagLevel4,
	TagLevel5,
	User,
	Device,
}

public class ColumnOptions
{
	/// <summary>
	/// Entries follow the ColumnType order. The constructor is private, so only these columns
	/// exist.
	/// </summary>
	public static readonly ColumnOptions[] Columns =
	{
		new(ColumnType.AllTags, "Tags", a => a.TagCombination),
		new(ColumnType.TagLevel1, "Tag 1", a => GetTag(a, 0)),
		new(ColumnType.TagLevel2, "Tag 2", a => GetTag(a, 1)),
		new(ColumnType.TagLevel3, "Tag 3", a => GetTag(a, 2)),
		new(ColumnType.TagLevel4, "Tag 4", a => GetTag(a, 3)),
		new(ColumnType.TagLevel5, "Tag 5", a => GetTag(a, 4)),
		new(ColumnType.User, "User", a => a.User),
		new(ColumnType.Device, "Device", a => a.Device),
	};

	private ColumnOptions(ColumnType columnType, string name, Func<TimeSheetActivity, string> getValue)
	{
		ColumnType = columnType;
		Name = name;
		GetValue = getValue;
	}

	public ColumnType ColumnType { get; }

	public string Name { get; }

	public Func<TimeSheetActivity, string> GetValue { get; }

	/// <summary>
	/// A missing level gives "", so activities with fewer tags share one "" node at that level.
	/// </summary>
	private static string GetTag(TimeSheetActivity activity, int level) => level < activity.Tags.Length ? activity.Tags[level] : "";
}
