/*
 * Builds, parses, averages and scales int readings. Unlike most of its siblings, it also derives a
 * per-second rate from two int readings.
 */
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFactoryInteger : SensorValueFactory<int, SensorValueInteger>
    {
        protected override SensorValue ParseSpecific(string value)
        {
            return FromValue(int.Parse(value, CultureInfo.InvariantCulture));
        }

        public override SensorValue FromValue(int value)
        {
            return new SensorValueInteger(value);
        }

        public override SensorValue GetAverage(IEnumerable<SensorValue> values)
        {
            // ToList runs the filter once, so Count and Average read the same list.
            values = values.Where(v => v is SensorValueInteger).ToList();

            if (values.Count() == 0)
            {
                return SensorValueFactory.Null;
            }

            // The double mean is truncated toward zero, so 3 and 4 average to 3.
            int avg = (int)values.Cast<SensorValueInteger>().Select(sv => sv.Value).Average();
            return FromValue(avg);
        }

        public override SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds)
        {
            // Any pair that isn't two ints gives Null. The change is divided with integer
            // division, so 100 then 250 over 60 seconds gives 150 / 60 = 2. Zero seconds throws
            // DivideByZeroException.
            if (value1 is SensorValueInteger && value2 is SensorValueInteger)
            {
                return FromValue((((SensorValueInteger)value2).Value - ((SensorValueInteger)value1).Value) / totalSeconds);
            }

            return SensorValueFactory.Null;
        }

        protected override int? Multiply(int value, double factor)
        {
            return (int)(value * factor);
        }
    }
}
