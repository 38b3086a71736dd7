/*
 * A list of tag combinations, plus lists that pair a set of users with their own tag combinations.
 */
namespace Oblatix.ManicTime.Server.Resources
{
    public class TagCombinationListResource
    {
        public string[] TagCombinations { get; set; }

        public UserTagCombinationListResource[] UserTagCombinationLists { get; set; }
    }

    public class UserTagCombinationListResource
    {
        public string[] Users { get; set; }

        public string[] TagCombinations { get; set; }
    }
}
