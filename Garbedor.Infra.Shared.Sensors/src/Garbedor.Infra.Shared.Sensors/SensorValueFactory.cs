/*
 * Abstract factory for sensor values, with one concrete factory per supported type code and a
 * static switch, FromType, that picks it. Subclasses supply the type-specific work through
 * FromObject, ParseSpecific, GetAverage, Multiply and CalculateDerivedValue, while the base Parse
 * handles blank text and wraps parse errors. The static Min, Max and Average helpers take a type
 * code and strings: each string is parsed by that type's factory, values without HasValue are
 * dropped, and the result is turned back into a string; with nothing left they return the string
 * form of what Create makes from null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garbedor.Infra.Shared
{
    public abstract class SensorValueFactory
    {
        /// <summary>
        /// Each property builds a new factory object on every read rather than returning a shared
        /// instance.
        /// </summary>
        public static SensorValueFactoryDecimal Decimal { get { return new SensorValueFactoryDecimal(); } }
        public static SensorValueFactoryDouble Double { get { return new SensorValueFactoryDouble(); } }
        public static SensorValueFactoryFloat Float { get { return new SensorValueFactoryFloat(); } }
        public static SensorValueFactoryInteger Integer { get { return new SensorValueFactoryInteger(); } }
        public static SensorValueFactoryLong Long { get { return new SensorValueFactoryLong(); } }
        public static SensorValueFactoryShort Short { get { return new SensorValueFactoryShort(); } }
        public static SensorValueFactoryString String { get { return new SensorValueFactoryString(); } }
        public static SensorValueFactoryTimeSpan TimeSpan { get { return new SensorValueFactoryTimeSpan(); } }
        public static SensorValueFactoryULong ULong { get { return new SensorValueFactoryULong(); } }
        public static SensorValueFactoryUInteger UInteger { get { return new SensorValueFactoryUInteger(); } }
        public static SensorValueFactoryUShort UShort { get { return new SensorValueFactoryUShort(); } }
        public static SensorValueFactoryByte Byte { get { return new SensorValueFactoryByte(); } }

        /// <summary>
        /// Also a fresh SensorValueNull on every read, so reference equality cannot identify the
        /// null value.
        /// </summary>
        public static SensorValue Null { get { return new SensorValueNull(); } }

        public abstract SensorValue GetAverage(IEnumerable<SensorValue> values);

        /// <summary>
        /// Picks the factory for the type code and lets it convert the object; an unknown code
        /// throws from FromType before any conversion.
        /// </summary>
        public static SensorValue Create(DataFeedDefType type, object value)
        {
            var factory = FromType(type);
            return factory.FromObject(value);
        }

        public abstract SensorValue FromObject(object value);

        public abstract SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds);

        public abstract SensorValue Multiply(SensorValue value, double factor);

        /// <summary>
        /// Null, empty or whitespace-only text returns a null value without reaching the subclass,
        /// e.g. "  " returns Null.
        /// </summary>
        public SensorValue Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return Null;
            }

            try
            {
                return ParseSpecific(value);
            }
            catch (Exception ex)
            {
                // Any exception from ParseSpecific is rethrown as InvalidOperationException naming
                // the factory class and the text, with the original kept as InnerException.
                throw new InvalidOperationException(string.Format("{1}: Error parsing SensorValue '{0}'.", value, GetType().Name), ex);
            }
        }

        protected abstract SensorValue ParseSpecific(string value);

        /// <summary>
        /// Adds a second wrapper naming the type code, so a parse failure through here has two
        /// nested InvalidOperationExceptions above the original error; an unknown type code is
        /// wrapped the same way.
        /// </summary>
        public static SensorValue Parse(DataFeedDefType type, string value)
        {
            try
            {
                return FromType(type).Parse(value);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("Error parsing SensorValue '{0}' of type {1}.", value, type), ex);
            }
        }

        /// <summary>
        /// Parses every string with this factory and averages the results; blank strings become
        /// null values passed on to the subclass's GetAverage, since no HasValue filter is applied
        /// here.
        /// </summary>
        public SensorValue GetAverage(IEnumerable<string> values)
        {
            return GetAverage(StringsToSensorValues(values));
        }

        /// <summary>
        /// Covers the same twelve type codes as DataFeedDef.GetApplicableType; a code without a
        /// case here throws InvalidOperationException.
        /// </summary>
        public static SensorValueFactory FromType(DataFeedDefType type)
        {
            switch (type)
            {
                case DataFeedDefType.Integer:
                    return Integer;
                case DataFeedDefType.Double:
                    return Double;
                case DataFeedDefType.Short:
                    return Short;
                case DataFeedDefType.Long:
                    return Long;
                case DataFeedDefType.Float:
                    return Float;
                case DataFeedDefType.Decimal:
                    return Decimal;
                case DataFeedDefType.String:
                    return String;
                case DataFeedDefType.TimeSpan:
                    return TimeSpan;
                case DataFeedDefType.ULong:
                    return ULong;
                case DataFeedDefType.UInteger:
                    return UInteger;
                case DataFeedDefType.UShort:
                    return UShort;
                case DataFeedDefType.Byte:
                    return Byte;
                default:
                    throw new InvalidOperationException(string.Format("Unknown type {0}.", type));
            }
        }

        /// <summary>
        /// Keeps parsed values with HasValue and takes the smallest raw value, then rebuilds a
        /// value of the same type to format it; e.g. Integer with "5", "" and "3" drops the blank
        /// and returns "3".
        /// </summary>
        public static string Min(DataFeedDefType dataFeedDefType, List<string> values)
        {
            string minAsString;

            // The query is lazy, so Count and Min each parse every string again, and one
            // unparsable string throws from either.
            var minAsComparable = values.Select(v => Parse(dataFeedDefType, v)).Where(v => v.HasValue).Select(v => v.GetValue());
            if (minAsComparable.Count() > 0)
            {
                // Min compares the raw values through their own IComparable.CompareTo.
                minAsString = Create(dataFeedDefType, minAsComparable.Min()).ToString();
            }
            else
            {
                // With no non-empty values the result is the string form of what the type's
                // factory makes from null.
                minAsString = Create(dataFeedDefType, null).ToString();
            }

            return minAsString;
        }

        /// <summary>
        /// Mirror of Min using Max; the same lazy re-parsing and empty-input handling apply.
        /// </summary>
        public static string Max(DataFeedDefType dataFeedDefType, List<string> values)
        {
            string maxAsString;

            var maxAsComparable = values.Select(v => Parse(dataFeedDefType, v)).Where(v => v.HasValue).Select(v => v.GetValue());
            if (maxAsComparable.Count() > 0)
            {
                maxAsString = Create(dataFeedDefType, maxAsComparable.Max()).ToString();
            }
            else
            {
                maxAsString = Create(dataFeedDefType, null).ToString();
            }

            return maxAsString;
        }

        /// <summary>
        /// Unlike Min and Max, the parsed values are materialized once with ToList, and the average
        /// comes from the type's factory and is formatted directly.
        /// </summary>
        public static string Average(DataFeedDefType dataFeedDefType, List<string> values)
        {
            string averageAsString;

            var sensorValues = values.Select(v => Parse(dataFeedDefType, v)).Where(v => v.HasValue).ToList();
            var factory = FromType(dataFeedDefType);
            
            if (sensorValues.Count() > 0)
            {
                averageAsString = factory.GetAverage(sensorValues).ToString();
            }
            else
            {
                averageAsString = Create(dataFeedDefType, null).ToString();
            }

            return averageAsString;
        }

        /// <summary>
        /// Parsing is deferred, so failures surface when the sequence is enumerated, not when this
        /// method returns.
        /// </summary>
        private IEnumerable<SensorValue> StringsToSensorValues(IEnumerable<string> values)
        {
            return values.Select(v => Parse(v));
        }
    }
}
