/*
 * Builds, parses, averages and scales short readings. CalculateDerivedValue always gives Null.
 */
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFactoryShort : SensorValueFactory<short, SensorValueShort>
    {
        protected override SensorValue ParseSpecific(string value)
        {
            return FromValue(short.Parse(value, CultureInfo.InvariantCulture));
        }

        public override SensorValue FromValue(short value)
        {
            return new SensorValueShort(value);
        }

        public override SensorValue GetAverage(IEnumerable<SensorValue> values)
        {
            values = values.Where(v => v is SensorValueShort);

            if (values.Count() == 0)
            {
                return SensorValueFactory.Null;
            }

            // Widened to int because Enumerable.Average has no short overload. The double mean is
            // then truncated, so -3 and -4 average to -3.
            short avg = (short)values.Cast<SensorValueShort>().Select(sv => (int)sv.Value).Average();
            return FromValue(avg);
        }

        public override SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds)
        {
            return SensorValueFactory.Null;
        }

        protected override short? Multiply(short value, double factor)
        {
            // The product is a double and the cast keeps only its whole part, so 7 times 1.5 gives
            // 10.
            return (short)(value * factor);
        }
    }
}
