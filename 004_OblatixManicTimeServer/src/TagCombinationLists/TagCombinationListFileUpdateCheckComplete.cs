/*
 * Empty message that marks the end of one file update check.
 */
namespace Oblatix.ManicTime.Server.TagCombinationLists
{
    public class TagCombinationListFileUpdateCheckComplete
    {
    }
}
