/*
 * Tells whether a name avoids the characters \ / : * ? " < > |, and holds the matching error text.
 */
using System.Text.RegularExpressions;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Validation
{
    public static class NameValidator
    {
        public const string NameRegexValidation = @"^[^\\/:*?""<>|]*$";

        public const string NameErrorMessage = "A {0} name can't contain any of the following characters:\n " +
                                               @"\ / : * ? "" < > |";

        public static bool NameIsOkay(string name)
        {
            // An empty name matches and passes; a null name makes Regex.IsMatch throw.
            return Regex.IsMatch(name, NameRegexValidation, RegexOptions.IgnoreCase);
        }
    }
}
