/*
 * Enumerates the three source kinds a tag combination list can name.
 */
namespace Oblatix.ManicTime.Server.TagCombinationLists;

public enum TagCombinationListSourceType
{
    Manual,
    File,
    Service,
}
