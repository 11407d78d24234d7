/*
 * String extension helpers for truncating, capitalizing, case-insensitive search and replace,
 * splitting on a whole separator string and finding the nth occurrence of a substring. The
 * two-output Split builds on the single-separator Split; the other helpers stand alone.
 */
using System;
using System.Linq;
using System.Text;

namespace Garbedor.Infra.Shared
{
    public static class StringExtensions
    {
        /// <summary>
        /// Null, empty or short enough strings come back unchanged; otherwise the first maxLength
        /// characters, e.g. "abcdef" with 4 gives "abcd".
        /// </summary>
        public static string TrimToLength(this string value, int maxLength)
        {
            if (String.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value;
            }

            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// Upper-cases the first character and lower-cases the rest using the current culture, e.g.
        /// "hELLO" gives "Hello".
        /// </summary>
        public static string Capitalize(this string value)
        {
            if(!String.IsNullOrEmpty(value))
            {
                value = value.Substring(0, 1).ToUpper() + value.Substring(1).ToLower(); 
            }

            return value;
        }

        /// <summary>
        /// Uses the current culture's comparison rules with case ignored.
        /// </summary>
        public static bool ContainsCaseInsensitive(this string source, string value)
        {
            return source.IndexOf(value, StringComparison.CurrentCultureIgnoreCase) != -1;
        }

        /// <summary>
        /// Replaces every occurrence of oldValue under the given comparison and copies the text
        /// between matches unchanged, e.g. "aXbxc" with "x" to "-" under OrdinalIgnoreCase gives
        /// "a-b-c".
        /// </summary>
        public static string Replace(this String str, string oldValue, string newValue, StringComparison comparison)
        {
            StringBuilder sb = new StringBuilder();

            int previousIndex = 0;

            int index = str.IndexOf(oldValue, comparison);
            while (index != -1)
            {
                sb.Append(str.Substring(previousIndex, index - previousIndex));
                sb.Append(newValue);
                // Searching resumes after the replaced occurrence, so matches never overlap and
                // newValue is never rescanned; e.g. "aaa" with "aa" to "b" gives "ba".
                index += oldValue.Length;

                previousIndex = index;
                index = str.IndexOf(oldValue, index, comparison);
            }
            sb.Append(str.Substring(previousIndex));

            return sb.ToString();
        }

        /// <summary>
        /// Splits on the whole separator and keeps empty entries, so "a,,b" on "," gives three
        /// parts, the middle one empty.
        /// </summary>
        public static string[] Split(this String value, string separator)
        {
            return value.Split(new[] { separator }, StringSplitOptions.None);
        }

        /// <summary>
        /// Succeeds only when the separator occurs exactly once, e.g. "k=v" on "=" gives "k" and
        /// "v"; no occurrence or several give two empty strings and false.
        /// </summary>
        public static bool Split(this String value, string separator, out string value1, out string value2)
        {
            bool success;
            var splittedValues = value.Split(separator);

            if (splittedValues != null && splittedValues.Length == 2)
            {
                value1 = splittedValues[0];
                value2 = splittedValues[1];
                success = true;
            }
            else
            {
                value1 = "";
                value2 = "";
                success = false;
            }
            
            return success;
        }

        /// <summary>
        /// Splits at the first occurrence only, using the culture-sensitive IndexOf, so the
        /// remainder may still hold the separator, e.g. "a=b=c" on "=" gives "a" and "b=c"; without
        /// an occurrence both outputs are empty and false is returned.
        /// </summary>
        public static bool SplitOnce(this String value, string separator, out string value1, out string value2)
        {
            bool succes;
            var index = value.IndexOf(separator);

            if (index > -1)
            {
                value1 = value.Substring(0, index);
                value2 = value.Substring(index + separator.Length);
                succes = true;
            }
            else
            {
                value1 = "";
                value2 = "";
                succes = false;
            }

            return succes;
        }

        /// <summary>
        /// Returns the index of the nth occurrence counting from 1, or -1 when there are fewer
        /// occurrences, nth is below 1, or either string is null or empty; e.g. "a.b.c" with "."
        /// and 2 gives 3.
        /// </summary>
        public static int IndexOfNth(this string s, string match, int nth)
        {
            int index = -1, matchCount = 1;
            
            if (!String.IsNullOrEmpty(s) && !String.IsNullOrEmpty(match))
            {
                // Each search starts one character after the previous hit, so overlapping
                // occurrences count: "aaa" with "aa" finds 0, then 1.
                while (matchCount <= nth && (index = s.IndexOf(match, index + 1)) != -1)
                {
                    if (matchCount == nth) return index;
                    matchCount++;
                }
            }

            return -1;
        }
    }
}
