using System;
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// A solid solution made of its end-member minerals.
    /// </summary>
    public interface ISolidSolution
    {
        /// <summary>
        /// Gets the unique identifier of this mineral
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Gets the display name of this mineral
        /// </summary>
        string Name { get; }


        /// <summary>
        /// The name wrapped in a type so it cannot be mixed up with other strings.
        /// </summary>
        SolidSolutionName NameTypeSafe { get; }

        /// <summary>
        /// Gets the sequence of pure minerals that define this solid solution.
        /// </summary>
        IReadOnlyList<MineralId> EndMembers { get; }

        bool TraceMineral { get; }

        /// <summary>
        /// A solid solution may be counted as trace for some recipes and not for others.
        /// </summary>
        bool IsTraceMineralForRecipe(RecipeId recipeId);
    }

}
