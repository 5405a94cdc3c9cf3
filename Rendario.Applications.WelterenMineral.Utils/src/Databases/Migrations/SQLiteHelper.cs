/*
 * Makes a new GUID as a SQLite blob literal, in the form X'…', with its hex digits reordered by a
 * regular expression.
 */
using System;
using System.Text.RegularExpressions;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    public static class SQLiteHelper
    {
        private const string QuoteRegex =
            @"\b([A-F0-9]{2})([A-F0-9]{2})([A-F0-9]{2})([A-F0-9]{2})-([A-F0-9]{2})([A-F0-9]{2})-([A-F0-9]{2})([A-F0-9]{2})-([A-F0-9]{2})([A-F0-9]{2})-([A-F0-9]{12})\b";

        /// <summary>
        /// Reverses the bytes of the first three GUID fields. So
        /// 00112233-4455-6677-8899-AABBCCDDEEFF becomes X'33221100554477668899AABBCCDDEEFF', the
        /// byte order that Guid.ToByteArray gives.
        /// </summary>
        private const string SubstitutionRegex = "X'$4$3$2$1$6$5$8$7$9$10$11'";
        public static string GetNewGuid()
        {
            // The regex only matches A–F in upper case, so the GUID text is upper-cased first.
            return Regex.Replace(Guid.NewGuid().ToString().ToUpper(), QuoteRegex, SubstitutionRegex);
        }
    }
}
