/*
 * An event carrying the new source settings after a change of type or file path.
 */
namespace Oblatix.ManicTime.Server.TagCombinationLists;

public class TagCombinationListSourceSettingsChanged
{
    public TagCombinationListSourceSettings NewSettings { get; }

    public TagCombinationListSourceSettingsChanged(TagCombinationListSourceSettings newSettings)
    {
        NewSettings = newSettings;
    }
}
