/*
 * Reads and edits the Dana classification kept in the database context: the grouping, its four
 * levels and their categories. GetGroupingLevels finds the grouping, adding it when absent, and
 * the level lists are read through it. The display lists keep only categories that hold minerals.
 * New categories get a colour in the default palette from CategoryPaletteBusiness, and a variety
 * is also linked to a mineral. Sibling order is the ordinal order of CategoryId, which MoveToIndex
 * rewrites for the moved category's siblings and all their descendants. Nothing here saves:
 * changes stay in the context until SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows.Media;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Mre.Business.Factory;

namespace Rendario.Mre.Business
{
    /// <summary>
    /// The Dana classification: four levels (class, group, mineral, variety) of categories, each
    /// category ordered among its siblings by its CategoryId, and coloured in the default palette.
    /// </summary>
    public class MineralGroupingBusiness : IMineralGroupingBusiness
    {
        /// <summary>
        /// The level names, in order. The migrations look minerals up by the last two.
        /// </summary>
        private static readonly string[] DanaLevelNames = { "Class", "Group", "Mineral", "Mineral Variety" };

        private readonly IMreDbContext _context;
        private readonly IContextProvider _contextProvider;
        private readonly CategoryPaletteBusiness _categoryPaletteBusiness;

        public MineralGroupingBusiness(IMreDbContext context, IContextProvider contextProvider)
        {
            _context = context;
            _contextProvider = contextProvider;
            // It is built on the same context, so the default palette it finds or adds is tracked
            // alongside the categories created here.
            _categoryPaletteBusiness = new CategoryPaletteBusiness(context);
        }

        public List<Category> GetAllDanaClasses()
        {
            // Order 0 is the top (class) level; unlike the display lists below, classes without
            // minerals are kept.
            return GetDanaLevelOrderedByPosition(0);
        }

        /// <summary>
        /// Categories are displayed when they hold minerals.
        /// </summary>
        public List<Category> GetDisplayDanaClasses()
        {
            // A category counts as displayed when GetAllMinerals of it returns at least one
            // mineral; the next three methods apply the same filter one level further down each
            // time.
            return GetDanaLevelOrderedByPosition(0).Where(c => c.GetAllMinerals().Any()).ToList();
        }

        public List<Category> GetDisplayDanaGroups()
        {
            return GetDanaLevelOrderedByPosition(1).Where(c => c.GetAllMinerals().Any()).ToList();
        }

        public List<Category> GetDisplayDanaMinerals()
        {
            return GetDanaLevelOrderedByPosition(2).Where(c => c.GetAllMinerals().Any()).ToList();
        }

        public List<Category> GetDisplayDanaVarieties()
        {
            return GetDanaLevelOrderedByPosition(3).Where(c => c.GetAllMinerals().Any()).ToList();
        }

        public List<Category> GetDanaLevelOrderedByPosition(int orderLevel)
        {
            // Single throws when no level, or more than one, has this Order, so an orderLevel
            // missing from the grouping fails here instead of giving an empty list.
            var level = GetGroupingLevels().Single(l => l.Order == orderLevel);
            // Ordinal order of zero-padded ids: "01" < "02" < "10", and "01.02" sorts after "01"
            // and before "02".
            return level.Categories.OrderBy(c => c.CategoryId, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The levels of the Dana classification; a database without it gets it added (saved with
        /// the next SaveChanges).
        /// </summary>
        public List<GroupingLevel> GetGroupingLevels()
        {
            // Local is searched first so that an unsaved grouping added by an earlier call is
            // found; querying the set alone goes to the database, would miss it, and a second
            // grouping would be added.
            var grouping = _context.MineralGroupingsList.Local.FirstOrDefault(g => g.Name == BusinessConstants.Grouping_Dana)
                           ?? _context.MineralGroupingsList.FirstOrDefault(g => g.Name == BusinessConstants.Grouping_Dana);
            if (grouping == null)
            {
                grouping = _context.MineralGroupingsList.Add(new MineralGrouping { Name = BusinessConstants.Grouping_Dana });
                // Only a newly created grouping gets its levels here; an existing one keeps the
                // levels it already has.
                grouping.SetGroupingLevels(DanaLevelNames);
            }
            return grouping.GroupingLevels.OrderBy(l => l.Order).ToList();
        }

        public Category CreateDanaCategory(string name, GroupingLevel level, Category parentCategory, Color color)
        {
            // No duplicate check is made here; DanaNameAlreadyExists is the check for that.
            var category = _context.CategoriesList.Add(new Category(name, parentCategory, level));
            // The colour is stored as "#RRGGBB" in upper-case hex with alpha dropped, e.g. R=255,
            // G=128, B=0 gives "#FF8000".
            category.ColorsPalettesList.Add(new ColorPaletteCategoryAssociation
            {
                Palette = _categoryPaletteBusiness.GetDefaultPalette(),
                Category = category,
                Color = $"#{color.R:X2}{color.G:X2}{color.B:X2}"
            });
            return category;
        }

        public Category CreateDanaVariety(string name, GroupingLevel varietyLevel, Category parentCategory, Color color, Mineral mineral)
        {
            var category = CreateDanaCategory(name, varietyLevel, parentCategory, color);
            // The link is added to the mineral after the category and its colour association are
            // in the context, so all three are saved by the same SaveChanges.
            mineral.ListCategories.Add(category);
            return category;
        }

        public bool DanaNameAlreadyExists(string danaName, Category parentCategory)
        {
            // With no parent the siblings are the whole class level, so a new top-level name is
            // compared with every class.
            var siblings = parentCategory != null ? parentCategory.SubCategories : GetAllDanaClasses();
            // Both names are trimmed and compared ignoring case, so " Quartz" matches "quartz"; a
            // null name matches only another null name.
            return siblings.Any(c => string.Equals(c.Name?.Trim(), danaName?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public bool DanaNameAlreadyExists(Category category, Category parentCategory)
        {
            return DanaNameAlreadyExists(category.Name, parentCategory);
        }

        /// <summary>
        /// The source takes the destination's parent, and the CategoryIds of the siblings (and of
        /// everything below them) are numbered again in the new order.
        /// </summary>
        public void MoveToIndex(Category categorySource, Category categoryDestination, bool moveBeforeDestination)
        {
            // The source always ends up under the destination's parent, even when it came from
            // another parent; it is taken out of its old parent's list first.
            var newParent = categoryDestination.CategoryParent;
            categorySource.CategoryParent?.SubCategories.Remove(categorySource);
            categorySource.CategoryParent = newParent;

            // Top-level categories have no parent list, so the destination's level supplies them;
            // the source is left out so its old place does not count.
            var siblings = (newParent != null ? newParent.SubCategories : categoryDestination.Level.Categories)
                .Where(c => c != categorySource)
                .OrderBy(c => c.CategoryId, StringComparer.Ordinal)
                .ToList();
            // Worked example: siblings A "01", B "02", C "03"; moving C before A gives [A, B]
            // without C, index 0, then [C, A, B]; moving C after A gives index 1 and [A, C, B].
            var index = siblings.IndexOf(categoryDestination) + (moveBeforeDestination ? 0 : 1);
            siblings.Insert(index, categorySource);
            if (newParent != null)
            {
                // Remove then Add keeps the source in the new parent's list once, also when it
                // already was there because it moved within the same parent.
                newParent.SubCategories.Remove(categorySource);
                newParent.SubCategories.Add(categorySource);
            }

            // Top-level siblings get ids without a prefix.
            Renumber(siblings, newParent?.CategoryId);
        }

        private static void Renumber(List<Category> orderedSiblings, string parentCategoryId)
        {
            for (var i = 0; i < orderedSiblings.Count; i++)
            {
                // Ids are 1-based and two digits: the first class becomes "01", the third child of
                // "02" becomes "02.03".
                orderedSiblings[i].CategoryId = parentCategoryId == null ? $"{i + 1:00}" : $"{parentCategoryId}.{i + 1:00}";
                // Children are sorted by their old ids before being renumbered; sharing one
                // prefix, only their last part orders them, so their order is kept and only the
                // prefix changes, e.g. the children "01.01" and "01.02" of a parent renumbered to
                // "03" become "03.01" and "03.02".
                Renumber(orderedSiblings[i].SubCategories.OrderBy(c => c.CategoryId, StringComparer.Ordinal).ToList(), orderedSiblings[i].CategoryId);
            }
        }
    }
}
