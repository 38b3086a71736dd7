namespace Oblatix.ManicTime.Server.TagCombinationLists;

/// <summary>Where the predefined tag list comes from: edited by hand, a file, or posted by a service.</summary>
public enum TagCombinationListSourceType
{
    Manual,
    File,
    Service,
}
