/*
 * Holds a recently used tag combination, joined into one display key by TagUtil, along with its
 * notes, order, color and billable flag. All values are read-only.
 */
using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Personal;

public class RecentTagViewModel
{
    public RecentTagViewModel(string[] tagCombination, string notes, int order, string color, bool billable)
    {
        TagCombination = TagUtil.GetDisplayKey(tagCombination);
        Notes = notes;
        Order = order;
        Color = color;
        Billable = billable;
    }

    public string TagCombination { get; }

    public string Notes { get; }

    public int Order { get; }

    public string Color { get; }

    public bool Billable { get; }
}
