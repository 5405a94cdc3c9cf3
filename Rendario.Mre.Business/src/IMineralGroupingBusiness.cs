using System.Collections.Generic;
using System.Windows.Media;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Mre.Business
{
    /// <summary>
    /// Navigation and editing of the dana classification hierarchy: classes, groups, minerals and
    /// varieties.
    /// </summary>
    public interface IMineralGroupingBusiness
    {
        /// <summary>
        /// Unlike the display methods, this also returns classes that are not meant to be
        /// displayed.
        /// </summary>
        List<Category> GetAllDanaClasses();
        /// <summary>
        /// Gets a list of dana classes that can be displayed ordered by position
        /// </summary>
        /// <returns></returns>
        List<Category> GetDisplayDanaClasses();

        /// <summary>
        /// Gets a list of dana groups that can be displayed ordered by position
        /// </summary>
        /// <returns></returns>
        List<Category> GetDisplayDanaGroups();

        /// <summary>
        /// Gets a list of dana minerals that can be displayed ordered by position
        /// </summary>
        /// <returns></returns>
        List<Category> GetDisplayDanaMinerals();

        /// <summary>
        /// Gets a list of dana varieties that can be displayed, the lowest level of the hierarchy.
        /// </summary>
        List<Category> GetDisplayDanaVarieties();

        /// <summary>
        /// Gets a list of dana categories of the next order ordered by position
        /// </summary>
        /// <param name="orderLevel">The order</param>
        /// <returns></returns>
        List<Category> GetDanaLevelOrderedByPosition(int orderLevel);

        /// <summary>
        /// Gets the levels of the grouping hierarchy.
        /// </summary>
        List<GroupingLevel> GetGroupingLevels();

        /// <summary>
        /// Creates a category at the given level under the parent category.
        /// </summary>
        Category CreateDanaCategory(string name, GroupingLevel level, Category parentCategory, Color color);

        /// <summary>
        /// Varieties differ from other categories by being linked to a mineral.
        /// </summary>
        Category CreateDanaVariety(string name, GroupingLevel varietyLevel, Category parentCategory, Color color, Mineral mineral);

        /// <summary>
        /// Determines whether dana name already exists.
        /// </summary>
        /// <param name="danaName">Name of the dana category</param>
        /// <param name="parentCategory">The category containing the dana category</param>
        /// <returns></returns>
        bool DanaNameAlreadyExists(string danaName, Category parentCategory);

        /// <summary>
        /// Same check as the name overload, using the given category's name.
        /// </summary>
        bool DanaNameAlreadyExists(Category category, Category parentCategory);

        /// <summary>
        /// Moves the source category so it sits before or after the destination, depending on
        /// moveBeforeDestination.
        /// </summary>
        void MoveToIndex(Category categorySource, Category categoryDestination, bool moveBeforeDestination);
    }
}
