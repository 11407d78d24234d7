/*
 * Builds, parses, averages and scales byte readings using the invariant culture. There is no rate
 * of change, so CalculateDerivedValue gives Null.
 */
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFactoryByte : SensorValueFactory<byte, SensorValueByte>
    {
        public override SensorValue FromValue(byte value)
        {
            return new SensorValueByte(value);
        }

        protected override SensorValue ParseSpecific(string value)
        {
            return FromValue(byte.Parse(value, CultureInfo.InvariantCulture));
        }

        public override SensorValue GetAverage(IEnumerable<SensorValue> values)
        {
            // Drops readings of other types. The filtered sequence is enumerated twice, by Count
            // and by Average, and the empty check prevents Average from throwing.
            values = values.Where(v => v is SensorValueByte);

            if (values.Count() == 0)
            {
                return SensorValueFactory.Null;
            }

            // Widened to int for Average, then the double mean is truncated, so 1 and 2 average to
            // 1.
            byte avg = (byte)values.Cast<SensorValueByte>().Select(sv => (int)sv.Value).Average();
            return FromValue(avg);
        }

        public override SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds)
        {
            return SensorValueFactory.Null;
        }

        protected override byte? Multiply(byte value, double factor)
        {
            // Truncates toward zero, so 10 times 0.25 gives 2.
            return (byte)(value * factor);
        }
    }
}
