using System;
using System.Globalization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared
{
    /// <summary>
    /// Holds a DateTime? whose Kind is Utc whenever a value is present. Create enforces this, and
    /// UtcNow keeps the Utc kind of DateTime.UtcNow.
    /// </summary>
    public struct NullableDateTime
    {
        private DateTime? _dateTimeUtc;

        public DateTime Value // Do not replace with a auto generated property, it won't serialize properly
        {
            // Throws InvalidOperationException when HasValue is false.
            get { return _dateTimeUtc.Value; }
        }

        public bool HasValue // Do not replace with a auto generated property, it won't serialize properly
        {
            get { return _dateTimeUtc.HasValue; }
        }

        public static NullableDateTime Create(DateTime? dateTimeUtc = null)
        {
            if (dateTimeUtc != null)
            {
                var value = dateTimeUtc.Value;

                // Local and Unspecified kinds are rejected, so convert to UTC before calling.
                if (value.Kind != DateTimeKind.Utc)
                {
                    throw new InvalidOperationException("Only UTC times allowed.");
                }
            }

            return new NullableDateTime { _dateTimeUtc = dateTimeUtc };
        }

        public static NullableDateTime UtcNow(TimeSpan localTimeOffset)
        {
            // Subtracts the offset from the current UTC time. E.g. at 12:00 UTC an offset of
            // +02:00 gives 10:00, still of Utc kind.
            return new NullableDateTime { _dateTimeUtc = DateTime.UtcNow.Subtract(localTimeOffset) };
        }

        public override string ToString()
        {
            if (_dateTimeUtc.HasValue)
            {
                return MessagingDateTime.FormatDateTime(_dateTimeUtc.Value);
            }
            // An empty string stands for no value, and Parse maps it back, so the pair
            // round-trips.
            return string.Empty;
        }

        public static NullableDateTime Parse(string serialized)
        {
            if (string.IsNullOrEmpty(serialized))
            {
                return Create(null);
            }

            if (serialized == "{}") // This can happen when reading a serialized value of type NullableDateTime
            {
                return Create(null);
            }

            var valueBeforeConversion = ParseDateTime(serialized);

            // We will always convert local time to UTC time

            var dateTimeUtc = valueBeforeConversion.ToUniversalTime();

            return Create(dateTimeUtc);
        }

        private static DateTime ParseDateTime(string serialized)
        {
            // Strips at most one leading and one trailing quote, so a JSON-quoted value parses.
            // Unparseable text throws FormatException from DateTime.Parse.
            if (serialized.StartsWith("\""))
            {
                serialized = serialized.Substring(1);
            }
            if (serialized.EndsWith("\""))
            {
                serialized = serialized.Substring(0, serialized.Length - 1);
            }

            // AdjustToUniversal will look at the UTC offset set in the string
            // Z (the "Zulu" timezone) means that it is 100% UTC, and that the date will stay untouched
            // 2014-06-09T10:00:00Z => 2014-06-09T10:00:00

            // +0800 means that the time value will shift by a + or - of UTC-time
            // 2014-06-09T04:00:00+0800 => 2014-06-09T04:00:00 CurrentUtcTime => 2014-06-08T20:00:00

            // No Z or +UTC value indicates that the value is to be interpreted as local time
            // 2014-06-09T04:00:00 => 2014-06-09T04:00:00 CurrentUtcTime => 2014-06-08T20:00:00
            
            // Note that DateTime.Parse also works for the basic format WITHOUT separators (which is not ISO 8601 compliant).
            // For example, both 20140609T040000Z and 20140609T040000 are valid (and the second one is interpreted as if it were local time)

            return DateTime.Parse(serialized, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }
    }
}
