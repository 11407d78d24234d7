/*
 * Expands placeholders in a text against a reference time fixed at construction. Every {random} is
 * replaced by one new GUID in 32-digit hex form, then each {datetime...} token is replaced by the
 * reference time shifted and formatted according to semicolon-separated specifiers: a format, a
 * days:hours:minutes offset, and a comma list of skip rules where w skips weekends and other
 * entries name dates to skip. Specifier parsing is lenient: missing, empty or unparsable parts
 * fall back to defaults instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garbedor.Infra.Shared
{
    public class DecoratedValue
    {
        /// <summary>
        /// Fixed at construction, so repeated Parse calls on one instance resolve tokens from the
        /// same base time.
        /// </summary>
        public DateTime Now { get; private set; }

        public DecoratedValue(DateTime now)
        {
            Now = now;
        }

        /// <summary>
        /// Null or empty input is returned as is.
        /// </summary>
        public string Parse(string input)
        {
            if (!string.IsNullOrEmpty(input))
            {
                // NewGuid is evaluated once per call, so every {random} in one input receives the
                // same GUID.
                input = ParseRandom(input);
                input = ParseDateTime(input);
            }

            return input;
        }

        private string ParseDateTime(string input)
        {
            // The braces are matched literally because they form no valid quantifier; the lazy
            // group captures up to the first closing brace, e.g. "{datetime;yyyy-MM-dd;1}"
            // captures ";yyyy-MM-dd;1".
            string pattern = "{datetime(.*?)}";

            // Matches are found in the input as it was before any replacement while Replace
            // rewrites the current string; replacing by token text rewrites every identical token
            // at once, and a later identical match then finds nothing left to replace.
            for (Match match = MatchPattern(input, pattern); match != null && match.Success; match = match.NextMatch())
            {
                DateTimeSpecifiers specifiers = GetDateTimeSpecifiers(match);

                string dateTimeOriginal = match.Value;
                // Offsets apply in the order days, hours, minutes and may be negative, e.g.
                // ";;-1:2:30" moves Now back one day and forward 2 hours 30 minutes.
                DateTime dateValue = Now.AddDays(specifiers.DaysOffset).AddHours(specifiers.HoursOffset).AddMinutes(specifiers.MinutesOffset);
                dateValue = AdjustForSkipDays(dateValue, specifiers);
                // Formatting uses the current culture, but every '/' in the format was quoted so
                // it prints as a literal slash rather than the culture's date separator.
                string dateTimeNew = dateValue.ToString(specifiers.Format);

                input = input.Replace(dateTimeOriginal, dateTimeNew);
            }

            return input;
        }

        private DateTime AdjustForSkipDays(DateTime dateValue, DateTimeSpecifiers specifiers)
        {
            // Steps forward one day at a time, keeping the time of day, until the date is neither
            // a weekend (when w was given) nor a listed skip date; e.g. a Saturday with w becomes
            // Monday, or Tuesday if Monday is listed.
            while ((specifiers.SkipWeekends && (dateValue.DayOfWeek == DayOfWeek.Saturday || dateValue.DayOfWeek == DayOfWeek.Sunday))
                   || (specifiers.SkipDays != null && specifiers.SkipDays.Contains(dateValue, new DateComparer()))
            )
            {
                dateValue = dateValue.AddDays(1);
            }
            return dateValue;
        }

        internal class DateTimeSpecifiers
        {
            public string Format { get; set; }
            public int DaysOffset { get; set; }
            public int HoursOffset { get; set; }
            public int MinutesOffset { get; set; }
            public bool SkipWeekends { get; set; }
            public List<DateTime> SkipDays { get; set; }
        }

        /// <summary>
        /// Defaults used when a specifier is missing, empty or unparsable: format MM/dd/yyyy, no
        /// offset, no skipping.
        /// </summary>
        private DateTimeSpecifiers GetDateTimeSpecifiers(Match match)
        {
            var format = "MM/dd/yyyy";
            var daysOffset = 0;
            var hoursOffset = 0;
            var minutesOffset = 0;
            var skipWeekends = false;
            var skipDays = new List<DateTime>();

            var groups = match.Groups;
            if (groups != null && groups.Count > 1)
            {
                // Part 0 is the text between "datetime" and the first ';', empty in the usual
                // form, and is not used, so part 1 is the format, part 2 the offset and part 3 the
                // skip list.
                string[] specifiers = groups[1].Value.Split(";");

                GetSpecifierValue(specifiers, 1, ref format);

                string timeOffsetValue = "";
                GetSpecifierValue(specifiers, 2, ref timeOffsetValue);
                ParseTimeOffsetValues(timeOffsetValue, ref daysOffset, ref hoursOffset, ref minutesOffset);

                // The scratch variable must be cleared first, because GetSpecifierValue leaves its
                // output untouched when the part is absent and the offset text would otherwise be
                // read as skip rules.
                timeOffsetValue = "";
                GetSpecifierValue(specifiers, 3, ref timeOffsetValue);
                ParseSkipValues(timeOffsetValue, ref skipWeekends, skipDays);
            }

            return new DateTimeSpecifiers()
            {
                Format = format.Replace("/", "'/'"),
                DaysOffset = daysOffset,
                HoursOffset = hoursOffset,
                MinutesOffset = minutesOffset,
                SkipWeekends = skipWeekends,
                SkipDays = skipDays
            };
        }

        private void ParseSkipValues(string val, ref bool skipWeekends, List<DateTime> skipDays)
        {
            if (!string.IsNullOrEmpty(val))
            {
                var splits = val.Split(",");

                foreach (var split in splits)
                {
                    if (!string.IsNullOrEmpty(split))
                    {
                        // w or W turns on weekend skipping; any other entry is parsed as a date
                        // with the current culture and silently dropped if parsing fails.
                        if (split.ToLower() == "w")
                        {
                            skipWeekends = true;
                        }
                        else
                        {
                            try
                            {
                                DateTime date = DateTime.Parse(split);
                                skipDays.Add(date);
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits days:hours:minutes, so "2" sets only days and "::15" only minutes; each part left
        /// out keeps the default 0.
        /// </summary>
        private void ParseTimeOffsetValues(string val, ref int days, ref int hours, ref int minutes)
        {
            if (!string.IsNullOrEmpty(val))
            {
                string[] timeSpecifiers = val.Split(":");
                GetSpecifierValue(timeSpecifiers, 0, ref days);
                GetSpecifierValue(timeSpecifiers, 1, ref hours);
                GetSpecifierValue(timeSpecifiers, 2, ref minutes);
            }
        }

        /// <summary>
        /// Copies the part only when the index exists and the part is non-empty; otherwise output
        /// keeps its current value.
        /// </summary>
        private void GetSpecifierValue(string[] specifiers, int index, ref string output)
        {
            if (specifiers != null && specifiers.Length >= index + 1 && !string.IsNullOrEmpty(specifiers[index]))
            {
                output = specifiers[index];
            }
        }

        private void GetSpecifierValue(string[] specifiers, int index, ref int output)
        {
            string tempOutput = "";
            GetSpecifierValue(specifiers, index, ref tempOutput);
            if(!string.IsNullOrEmpty(tempOutput))
            {
                // TryParse writes 0 to output when the text is not an integer, so a non-numeric
                // part sets the value to 0.
                int.TryParse(tempOutput, out output);
            }
        }

        private static Match MatchPattern(string input, string pattern)
        {
            Regex regex = new Regex(pattern);
            return regex.Match(input);
        }

        /// <summary>
        /// Format N gives 32 hex digits without hyphens or braces.
        /// </summary>
        private string ParseRandom(string input)
        {
            return input.Replace("{random}", Guid.NewGuid().ToString("N"));
        }


        /// <summary>
        /// Equality by calendar date only, so a skip date given without a time matches any time on
        /// that day.
        /// </summary>
        internal class DateComparer : IEqualityComparer<DateTime>
        {
            public bool Equals(DateTime x, DateTime y)
            {
                return x.Date.Equals(y.Date);
            }

            public int GetHashCode(DateTime obj)
            {
                return obj.Date.GetHashCode();
            }
        }
    }
}
