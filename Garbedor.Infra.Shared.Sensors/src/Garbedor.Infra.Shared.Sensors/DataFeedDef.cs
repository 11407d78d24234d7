/*
 * Describes a data feed as a serializable record (id, description, display name, value type, unit,
 * rate unit, adjustment factor, format and a spacing flag) and maps between DataFeedDefType codes
 * and CLR types. The two static methods are inverses over the same twelve supported types:
 * GetApplicableType turns a type code into a System.Type, and GetAppkicableDataFeedDefType turns a
 * System.Type back into a code. Anything outside those twelve throws InvalidOperationException in
 * either direction.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared
{
    /// <summary>
    /// The data-member names are one or two letters, so serialized payloads use keys such as "ID",
    /// "T" or "U" instead of the property names; changing a key stops already-serialized data from
    /// filling that property.
    /// </summary>
    [DataContract]
    public class DataFeedDef
    {
        [DataMember(Name = "ID")]
        public short DataFeedId { get; set; }

        [DataMember(Name = "D")]
        public string Description { get; set; }

        [DataMember(Name = "L")]
        public string DisplayName { get; set; }

        [DataMember(Name = "T")]
        public DataFeedDefType Type { get; set; }

        [DataMember(Name = "U")]
        public string UnitOfMeasurement { get; set; }

        [DataMember(Name = "R")]
        public RateUnitEnum RateUnit { get; set; }

        [DataMember(Name = "A")]
        public int UnitAdjustmentFactor { get; set; }

        [DataMember(Name = "F")]
        public string Format { get; set; }

        [DataMember(Name = "S")]
        public bool UseSpace { get; set; }

        /// <summary>
        /// Maps a type code to the CLR type its values use, e.g. DataFeedDefType.UShort gives
        /// typeof(ushort) and DataFeedDefType.TimeSpan gives typeof(TimeSpan).
        /// </summary>
        public static Type GetApplicableType(DataFeedDefType type)
        {
            switch (type)
            {
                case DataFeedDefType.Integer:
                    return typeof (int);
                case DataFeedDefType.Double:
                    return typeof (double);
                case DataFeedDefType.Short:
                    return typeof (short);
                case DataFeedDefType.Long:
                    return typeof (long);
                case DataFeedDefType.Float:
                    return typeof (float);
                case DataFeedDefType.Decimal:
                    return typeof(decimal);
                case DataFeedDefType.UShort:
                    return typeof(ushort);
                case DataFeedDefType.UInteger:
                    return typeof(uint);
                case DataFeedDefType.ULong:
                    return typeof(ulong);
                case DataFeedDefType.Byte:
                    return typeof(byte);
                case DataFeedDefType.String:
                    return typeof(string);
                case DataFeedDefType.TimeSpan:
                    return typeof(TimeSpan);
                // Any code not listed, including a number cast to the enum that names no member,
                // throws instead of falling back to a default type.
                default:
                    throw new InvalidOperationException(string.Format("Unknown type {0}.", type));
            }
        }

        /// <summary>
        /// Reverse of GetApplicableType, tested by exact type equality, so typeof(int?) does not
        /// equal typeof(int) and ends in the throw; e.g. typeof(TimeSpan) returns
        /// DataFeedDefType.TimeSpan.
        /// </summary>
        public static DataFeedDefType GetAppkicableDataFeedDefType(Type type)
        {
            if (type == typeof(int))
            {
                return DataFeedDefType.Integer;
            }

            if (type == typeof(double))
            {
                return DataFeedDefType.Double;
            }

            if (type == typeof(short))
            {
                return DataFeedDefType.Short;
            }

            if (type == typeof(long))
            {
                return DataFeedDefType.Long;
            }
            
            if (type == typeof(float))
            {
                return DataFeedDefType.Float;
            }
            
            if (type == typeof(decimal))
            {
                return DataFeedDefType.Decimal;
            }

            if (type == typeof(ushort))
            {
                return DataFeedDefType.UShort;
            }
            
            if (type == typeof(uint))
            {
                return DataFeedDefType.UInteger;
            }

            if (type == typeof(ulong))
            {
                return DataFeedDefType.ULong;
            }

            if (type == typeof(byte))
            {
                return DataFeedDefType.Byte;
            }

            if (type == typeof(string))
            {
                return DataFeedDefType.String;
            }

            if (type == typeof(TimeSpan))
            {
                return DataFeedDefType.TimeSpan;
            }

            // Reached for every type other than the twelve checked above.
            throw new InvalidOperationException(string.Format("Unknown type {0}.", type.ToString()));
        }
    }
}
