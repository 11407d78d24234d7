/*
 * Pairs a sensor reading with an optional UTC timestamp and converts the pair to and from one
 * "timestamp:value" string. The typed static builders pass a nullable number to the matching
 * SensorValueFactory member, and return the empty Null form when the timestamp is missing.
 * ToString and Parse share DATE_FORMAT, so text written by one can be read by the other. Parse
 * reads the value half with the factory that matches a DataFeedDefType.
 */
using System;
using System.Globalization;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Shared
{
    public class SensorValueWithTimestamp
    {
        /// <summary>
        /// Keeps whole seconds only: a time of 12:30:45.678 is written ending in 123045 and parses
        /// back with zero milliseconds.
        /// </summary>
        private const string DATE_FORMAT = "yyyyMMddHHmmss";

        public DateTime? TimestampUtc { get; set; } = null;
        public SensorValue SensorValue { get; set; }

        /// <summary>
        /// Reads through to SensorValue, so that property must be set; Null sets it to
        /// SensorValueFactory.Null rather than leaving it null.
        /// </summary>
        public bool HasValue
        {
            get
            {
                return SensorValue.HasValue;
            }
        }

        /// <summary>
        /// A missing timestamp gives an empty string, and Parse turns that back into Null.
        /// </summary>
        public override string ToString()
        {
            if (!this.TimestampUtc.HasValue)
            {
                return string.Empty;
            }

            return string.Format(
                "{0}:{1}",
                this.TimestampUtc.Value.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                this.SensorValue.ToString());
        }

        /// <summary>
        /// Builds a new instance on each read, so comparing against it by reference never matches.
        /// </summary>
        public static SensorValueWithTimestamp Null
        {
            get
            {
                return new SensorValueWithTimestamp() { TimestampUtc = null, SensorValue = SensorValueFactory.Null };
            }
        }

        /// <summary>
        /// The value stays nullable, so a timestamp with no value is kept instead of collapsing to
        /// Null.
        /// </summary>
        public static SensorValueWithTimestamp Integer(NullableDateTime timestamp, int? value)
        {
            if (!timestamp.HasValue)
            {
                return Null;
            }

            return new SensorValueWithTimestamp() { TimestampUtc = timestamp.Value, SensorValue = SensorValueFactory.Integer.FromValue(value) };
        }

        public static SensorValueWithTimestamp Long(NullableDateTime timestamp, long? value)
        {
            if (!timestamp.HasValue)
            {
                return Null;
            }

            return new SensorValueWithTimestamp() { TimestampUtc = timestamp.Value, SensorValue = SensorValueFactory.Long.FromValue(value) };
        }

        public static SensorValueWithTimestamp Short(NullableDateTime timestamp, short? value)
        {
            if (!timestamp.HasValue)
            {
                return Null;
            }

            return new SensorValueWithTimestamp() { TimestampUtc = timestamp.Value, SensorValue = SensorValueFactory.Short.FromValue(value) };
        }

        public static SensorValueWithTimestamp Float(NullableDateTime timestamp, float? value)
        {
            if (!timestamp.HasValue)
            {
                return Null;
            }

            return new SensorValueWithTimestamp() { TimestampUtc = timestamp.Value, SensorValue = SensorValueFactory.Float.FromValue(value) };
        }

        public static SensorValueWithTimestamp Double(NullableDateTime timestamp, double? value)
        {
            if (!timestamp.HasValue)
            {
                return Null;
            }

            return new SensorValueWithTimestamp() { TimestampUtc = timestamp.Value, SensorValue = SensorValueFactory.Double.FromValue(value) };
        }

        public static SensorValueWithTimestamp Decimal(NullableDateTime timestamp, decimal? value)
        {
            if (!timestamp.HasValue)
            {
                return Null;
            }

            return new SensorValueWithTimestamp() { TimestampUtc = timestamp.Value, SensorValue = SensorValueFactory.Decimal.FromValue(value) };
        }

        public static SensorValueWithTimestamp FromSensorValue(NullableDateTime timestamp, SensorValue sensorValue)
        {
            return new SensorValueWithTimestamp() { TimestampUtc = timestamp.Value, SensorValue = sensorValue };
        }

        public static SensorValueWithTimestamp Parse(string value, DataFeedDefType type)
        {
            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    return Null;
                }

                // Splits at the first colon, and the timestamp half never contains one, so colons
                // inside the value text stay with the value. With no colon, IndexOf gives -1,
                // Substring throws, and the catch rewraps the error.
                var splitIndex = value.IndexOf(':');

                var timestampStr = value.Substring(0, splitIndex);
                var valueStr = value.Substring(splitIndex + 1);

                // ParseExact accepts only fourteen digits in this exact layout and throws
                // FormatException for anything else.
                var timestamp = DateTime.ParseExact(timestampStr, DATE_FORMAT, CultureInfo.InvariantCulture);

                return new SensorValueWithTimestamp() { TimestampUtc = timestamp, SensorValue = SensorValueFactory.FromType(type).Parse(valueStr) };
            }
            catch (Exception e)
            {
                // Any failure, including one from the type-specific parser, surfaces as
                // ApplicationException with the raw text and type and the original as inner
                // exception.
                throw new ApplicationException(string.Format("Error parsing SensorValueWithTimestamp(Value='{0}', Type='{1}')", value, type), e);
            }
        }
    }
}
