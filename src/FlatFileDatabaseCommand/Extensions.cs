/*
 * Provides an ASCII letters-and-digits check for strings, used when trimming native messages.
 */
using System.Text.RegularExpressions;

namespace FlatFileDatabaseCommandV1NS
{
    public static class Extensions
    {
        public static bool IsAlphaNumeric(this string @this) { return !Regex.IsMatch(@this, "[^a-zA-Z0-9]"); }
    }
}
