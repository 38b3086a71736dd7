/*
 * The two default category kinds: unproductive and productive.
 */
namespace Oblatix.ManicTime.Server.Categories
{
    public enum DefaultCategoryType
    {
        Unproductive,
        Productive,
    }
}
