/*
 * Builds, parses, averages and scales long readings, and turns two long readings into a per-second
 * rate.
 */
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFactoryLong : SensorValueFactory<long, SensorValueLong>
    {
        protected override SensorValue ParseSpecific(string value)
        {
            return FromValue(long.Parse(value, CultureInfo.InvariantCulture));
        }

        public override SensorValue FromValue(long value)
        {
            return new SensorValueLong(value);
        }

        public override SensorValue GetAverage(IEnumerable<SensorValue> values)
        {
            // The filter isn't materialized, so the source is enumerated twice, by Count and by
            // Average.
            values = values.Where(v => v is SensorValueLong);

            if (values.Count() == 0)
            {
                return SensorValueFactory.Null;
            }

            // Average of longs returns a double, and the cast truncates it toward zero.
            long avg = (long)values.Cast<SensorValueLong>().Select(sv => sv.Value).Average();
            return FromValue(avg);
        }

        public override SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds)
        {
            // Any pair that isn't two longs gives Null. Integer division means 1000 then 1600 over
            // 300 seconds gives 2. A drop gives a negative rate, and zero seconds throws
            // DivideByZeroException.
            if (value1 is SensorValueLong && value2 is SensorValueLong)
            {
                return FromValue((((SensorValueLong)value2).Value - ((SensorValueLong)value1).Value) / totalSeconds);
            }

            return SensorValueFactory.Null;
        }

        protected override long? Multiply(long value, double factor)
        {
            return (long)(value * factor);
        }
    }
}
