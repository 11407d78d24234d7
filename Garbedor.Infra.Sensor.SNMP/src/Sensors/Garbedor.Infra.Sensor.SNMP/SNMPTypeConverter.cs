/*
 * Converts a string to a requested type. The eleven built-in numeric types are parsed with
 * invariant culture and NumberStyles.Any, and a failed parse returns that type's zero. Any other
 * type is handed to Convert.ChangeType, whose failures are not caught here.
 */
using System;
using System.Linq;


namespace Garbedor.Infra.Sensor.SNMP
{
    public class SNMPTypeConverter
    {
        /// <summary>
        /// The result is boxed as exactly the destination type, so a caller can unbox it directly
        /// to that type.
        /// </summary>
        public static object ConvertType(string source, Type destinationType)
        {
            object result = null;

            if (destinationType == typeof(double))
            {
                double resultValue = 0;
                // Invariant culture keeps the dot as decimal separator whatever the machine's
                // culture, so '1,234.5' parses to 1234.5. Null, empty or unparsable text falls
                // back to zero.
                if (double.TryParse(source, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resultValue))
                {
                    result = resultValue;
                }
                else
                {
                    // The explicit casts in every fallback keep the boxed zero typed as the
                    // destination. A bare 0 would box an int, and unboxing that as double would
                    // throw InvalidCastException.
                    result = (double)0;
                }
            }
            else if (destinationType == typeof(float))
            {
                float resultValue = 0;
                if (float.TryParse(source, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resultValue))
                {
                    result = resultValue;
                }
                else
                {
                    result = (float)0;
                }
            }
            else if (destinationType == typeof(decimal))
            {
                decimal resultValue = 0;
                if (decimal.TryParse(source, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resultValue))
                {
                    result = resultValue;
                }
                else
                {
                    result = decimal.Zero;
                }
            }
            else if (destinationType == typeof(short))
            {
                short resultValue = 0;
                // For integral types, text outside the type's range also fails to parse and yields
                // zero rather than an exception.
                if (short.TryParse(source, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resultValue))
                {
                    result = resultValue;
                }
                else
                {
                    result = (short)0;
                }
            }
            else if (destinationType == typeof(int))
            {
                int resultValue = 0;
                if (int.TryParse(source, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resultValue))
                {
                    result = resultValue;
                }
                else
                {
                    result = (int)0;
                }
            }
            else if (destinationType == typeof(long))
            {
                long resultValue = 0;
                if (long.TryParse(source, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resultValue))
                {
                    result = resultValue;
                }
                else
                {
                    result = (long)0;
                }
            }
            else if (destinationType == typeof(ushort))
            {
                // For example, '-1' requested as ushort returns 0.
                ushort resultValue = 0;
                if (ushort.TryParse(source, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resultValue))
                {
                    result = resultValue;
                }
                else
                {
                    result = (ushort)0;
                }
            }
            else if (destinationType == typeof(uint))
            {
                uint resultValue = 0;
                if (uint.TryParse(source, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resultValue))
                {
                    result = resultValue;
                }
                else
                {
                    result = (uint)0;
                }
            }
            else if (destinationType == typeof(ulong))
            {
                ulong resultValue = 0;
                if (ulong.TryParse(source, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resultValue))
                {
                    result = resultValue;
                }
                else
                {
                    result = (ulong)0;
                }
            }
            else if (destinationType == typeof(byte))
            {
                // For example, '300' requested as byte exceeds 255 and returns 0.
                byte resultValue = 0;
                if (byte.TryParse(source, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resultValue))
                {
                    result = resultValue;
                }
                else
                {
                    result = (byte)0;
                }
            }
            else if (destinationType == typeof(sbyte))
            {
                sbyte resultValue = 0;
                if (sbyte.TryParse(source, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resultValue))
                {
                    result = resultValue;
                }
                else
                {
                    result = (sbyte)0;
                }
            }
            else
            {
                // Unlike the numeric branches, Convert.ChangeType can throw on text it cannot
                // convert.
                result = Convert.ChangeType(source, destinationType);
            }

            return result;
        }
    }
}
