/*
 * Two exception types for recipe errors, one for invalid recipe configuration and one for a
 * missing recipe, each taking a message and optionally the exception that caused it.
 */
using System;

namespace WelterenMineralModel.MineralDatabase
{
    public class RecipeConfigurationException : Exception
    {
        public RecipeConfigurationException(string message) : base(message) { }

        public RecipeConfigurationException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class RecipeMissingException : Exception
    {
        public RecipeMissingException(string message) : base(message) { }

        public RecipeMissingException(string message, Exception innerException) : base(message, innerException) { }
    }
}
