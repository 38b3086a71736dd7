/*
 * Holds a static list of default categories, each with an order, name, color and type. The list
 * starts with two entries and can grow through Add. Readers get names or entries sorted by Order,
 * and can look one up by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Categories
{
    public class DefaultCategory
    {
        public int Order { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }

        public DefaultCategoryType Type { get; set; }

        public DefaultCategory(int order, string name, string color, DefaultCategoryType type)
        {
            Order = order;
            Name = name;
            Color = color;
            Type = type;
        }
    }

    /// Important: Do not modify or delete existing records because this will impact existing customer categories.
    public static class DefaultCategories
    {
        public static string[] GetNames()
        {
            // Sorting uses Order, not insertion order. With the seed data the result is
            // "Unproductive" (0), then "Productive" (10).
            return _defaultCategories.OrderBy(a => a.Order).Select(a => a.Name).ToArray();
        }

        public static void Add(int order, string name, string color, DefaultCategoryType type)
        {
            _defaultCategories.Add(new DefaultCategory(order, name, color, type));
        }

        public static DefaultCategory[] Get()
        {
            return _defaultCategories.OrderBy(a => a.Order).ToArray();
        }

        public static int Length => _defaultCategories.Count;

        /// <summary>
        /// Matching ignores case. It returns null when no name matches, and SingleOrDefault throws
        /// if two entries match, for example after Add with "productive".
        /// </summary>
        public static DefaultCategory GetByName(string name)
        {
            return _defaultCategories.SingleOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The seed entries have orders 0 and 10, so Get and GetNames list Unproductive before
        /// Productive.
        /// </summary>
        private static readonly List<DefaultCategory> _defaultCategories = new List<DefaultCategory>
        {
            new DefaultCategory(0, "Unproductive", "#B71C1C", DefaultCategoryType.Unproductive),
            new DefaultCategory(10, "Productive", "#009900", DefaultCategoryType.Productive),
        };
    }
}
