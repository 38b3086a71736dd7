namespace Oblatix.ManicTime.Server.Categories
{
    /// <summary>What a default category says of the time in it.</summary>
    public enum DefaultCategoryType
    {
        Unproductive,
        Productive,
    }
}
