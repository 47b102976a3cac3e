// Stand-in for the StringSearcher library, which no registry serves:
// a small wildcard match, '*' for any run of characters and '?' for one character.
using System.Text.RegularExpressions;

namespace StringSearcher
{
    public static class Searcher
    {
        public static bool IsTextLike(string text, string pattern, bool caseSensitive)
        {
            var regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text, regex, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        }
    }
}
