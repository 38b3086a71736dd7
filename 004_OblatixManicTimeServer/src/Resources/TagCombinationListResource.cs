namespace Oblatix.ManicTime.Server.Resources
{
    /// <summary>The predefined tag list of a v2 client (the same lists as the v3 resource).</summary>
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
