using System.Globalization;

namespace PresenceService
{
    public static class StringExtensions
    {
        /// <summary>
        /// Case-insensitive substring test using the given culture's comparison rules.
        /// </summary>
        public static bool Contains(this string s, string search, CultureInfo culture)
        {
            return culture.CompareInfo.IndexOf(s, search, CompareOptions.IgnoreCase) >= 0;
        }
    }
}
