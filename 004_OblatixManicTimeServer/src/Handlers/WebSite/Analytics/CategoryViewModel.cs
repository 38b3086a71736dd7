/*
 * Carries a category's id, display name and sort order to the web UI, with the order defaulting to
 * 0 when it is not given.
 */
namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    public class CategoryViewModel
    {
        public int CategoryId { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }

        public CategoryViewModel(int categoryId, string name, int order = 0)
        {
            CategoryId = categoryId;
            Name = name;
            Order = order;
        }
    }
}
