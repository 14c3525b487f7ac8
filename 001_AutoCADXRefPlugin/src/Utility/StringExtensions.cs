/*
 * String helpers that strip a "$$" suffix from ids and convert text to title case.
 */
using System;
using System.Globalization;

namespace ElviDor.Utility
{
    public static class StringExtensions
    {
        public static string DeHashed(this string hasedId)
        {
            if (!string.IsNullOrEmpty(hasedId))
            {
                // Splits at the first "$$" only and keeps the part before it. For example
                // "abc$$12$$x" gives "abc", and a string without "$$" comes back whole.
                return hasedId.Split(new string[] { "$$" }, 2, StringSplitOptions.None)[0];
            }
            return string.Empty;
        }

        public static string ToTitleCase(this string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return string.Empty;
            }
            // The text is lowercased first because TextInfo.ToTitleCase leaves words in all
            // capitals unchanged. With this step, "HELLO WORLD" becomes "Hello World".
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(input.ToLower());
        }
    }
}
