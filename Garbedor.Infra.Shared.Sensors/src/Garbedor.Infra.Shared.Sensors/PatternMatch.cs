/*
 * Checks text against a configured regular expression and reports a PatternMatchResult. Without
 * DateTime settings it is a presence test: IsPositive expects a match, not IsPositive expects
 * none, and the other outcome is an error. With DateTime settings the named groups year, month,
 * day, hour, minute and second are assembled into a timestamp, which counts as a match only when
 * it is at most MaxDifference minutes older than UTC now shifted by OffsetUTC minutes. Matching is
 * case-insensitive and single-line, and Scope is not read here.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garbedor.Infra.Shared
{
    public class PatternMatch
    {
        public enum PatternMatchResult
        {
            OK = 0,
            ErrorNoMatch = 1,
            ErrorMatch = 2,
            NoRecentDateTimeFound = 3,
            RecentDateTimeFound = 4
        }

        public string Pattern { get; set; }
        public bool IsPositive { get; set; }
        public string Scope { get; set; }
        public DateTimePatternMatch DateTime { get; set; }

        /// <summary>
        /// Result table: IsPositive with no match gives ErrorNoMatch, or NoRecentDateTimeFound in
        /// date mode; not IsPositive with a match gives ErrorMatch, or RecentDateTimeFound; the two
        /// agreeing cases give OK.
        /// </summary>
        public PatternMatchResult Match(string contentToMatch)
        {
            PatternMatchResult result;
            bool match;

            // Date mode is chosen only by the settings object being present; its unset fields are
            // 0, meaning no offset and a zero-minute allowance.
            if (DateTime != null)
            {
                match = MatchDateTime(contentToMatch);

                if (IsPositive && !match)
                {
                    result = PatternMatchResult.NoRecentDateTimeFound;
                }
                else if (!IsPositive && match)
                {
                    result = PatternMatchResult.RecentDateTimeFound;
                }
                else
                {
                    result = PatternMatchResult.OK;
                }
            }
            else
            {
                match = MatchRegular(contentToMatch);

                if (IsPositive && !match)
                {
                    result = PatternMatchResult.ErrorNoMatch;
                }
                else if (!IsPositive && match)
                {
                    result = PatternMatchResult.ErrorMatch;
                }
                else
                {
                    result = PatternMatchResult.OK;
                }
            }

            return result;
        }

        private bool MatchDateTime(string contentToMatch)
        {
            var match = GetMatch(contentToMatch);

            bool result;
            if (match.Success)
            {
                // The shifted time serves both as the source of missing date parts and as the end
                // point of the age check, e.g. OffsetUTC 120 with UTC now at 10:00 gives a
                // reference of 12:00.
                var utcNow = System.DateTime.UtcNow.AddMinutes(this.DateTime.OffsetUTC);

                // A group the pattern lacks or that captured nothing takes the matching part of
                // the reference time, so a pattern capturing only hour and minute dates the match
                // to the reference day.
                var year = GetDateTimePart(match.Groups, "year", utcNow.Year);
                var month = GetDateTimePart(match.Groups, "month", utcNow.Month);
                var day = GetDateTimePart(match.Groups, "day", utcNow.Day);
                var hour = GetDateTimePart(match.Groups, "hour", utcNow.Hour);
                var minute = GetDateTimePart(match.Groups, "minute", utcNow.Minute);
                var second = GetDateTimePart(match.Groups, "second", utcNow.Second);

                // Parts are joined as year/month/day hour:minute:second; an impossible
                // combination, such as day 31 in a 30-day month, makes TryParse fail and counts as
                // no match.
                var dateTimeString = string.Format("{0}/{1}/{2} {3}:{4}:{5}", year, month, day, hour, minute, second);

                System.DateTime dateTime;
                CultureInfo cultureInfo = CultureInfo.CreateSpecificCulture("en-US");
                if (System.DateTime.TryParse(dateTimeString, cultureInfo, System.Globalization.DateTimeStyles.None , out dateTime))
                {
                    // The parsed time is marked UTC without shifting so it can be subtracted
                    // directly from the reference time.
                    System.DateTime dateTimeMatch = System.DateTime.SpecifyKind(dateTime, System.DateTimeKind.Utc);
                    var timeSpan = utcNow.Subtract(dateTimeMatch);
                    // Only an upper bound is tested, so a timestamp after the reference time gives
                    // a negative span and passes; e.g. reference 10:15, matched 10:00 and
                    // MaxDifference 10 gives 15 minutes and false.
                    result = timeSpan.TotalMinutes <= this.DateTime.MaxDifference;
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Returns the group's text, or the default as a string when the group is absent or empty;
        /// a GroupCollection looked up by an unknown name gives an unsuccessful group with empty
        /// Value, which the IsNullOrEmpty test catches.
        /// </summary>
        private string GetDateTimePart(GroupCollection gc, string groupName, int defaultValue)
        {
            string value = defaultValue.ToString();

            var group = gc[groupName];
            if (group != null && !string.IsNullOrEmpty(group.Value))
            {
                value = group.Value;
            }

            return value;
        }

        private bool MatchRegular(string contentToMatch)
        {
            var match = GetMatch(contentToMatch);
            return match.Success;
        }

        /// <summary>
        /// Uses the static Regex.Match, which caches compiled patterns; IgnoreCase lets letters
        /// match in either case and Singleline lets '.' cross newlines, so multi-line content is
        /// searched as one block. A null Pattern or content throws ArgumentNullException.
        /// </summary>
        private Match GetMatch(string contentToMatch)
        {
            var options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            var match = System.Text.RegularExpressions.Regex.Match(contentToMatch, Pattern, options);
            return match;
        }
    }
}
