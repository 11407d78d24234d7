/*
 * Builds, parses, averages and scales uint readings. It also turns two uint readings into a
 * per-second rate that is never negative.
 */
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFactoryUInteger : SensorValueFactory<uint, SensorValueUInteger>
    {
        protected override SensorValue ParseSpecific(string value)
        {
            return FromValue(uint.Parse(value, CultureInfo.InvariantCulture));
        }

        public override SensorValue FromValue(uint value)
        {
            return new SensorValueUInteger(value);
        }

        public override SensorValue GetAverage(IEnumerable<SensorValue> values)
        {
            values = values.Where(v => v is SensorValueUInteger);

            if (values.Count() == 0)
            {
                return SensorValueFactory.Null;
            }

            // Widened to long because Enumerable.Average has no uint overload. The double mean is
            // truncated back to uint.
            uint avg = (uint)values.Cast<SensorValueUInteger>().Select(sv => (long)sv.Value).Average();
            return FromValue(avg);
        }

        public override SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds)
        {
            if (value1 is SensorValueUInteger && value2 is SensorValueUInteger)
            {
                // A falling reading gives Null, because unsigned subtraction would wrap: 10 then 5
                // would otherwise give 4294967291.
                if (((SensorValueUInteger)value2).Value < ((SensorValueUInteger)value1).Value)
                {
                    return SensorValueFactory.Null;
                }

                // A uint divided by an int is computed as long, so 500 then 800 over 60 seconds
                // gives 300 / 60 = 5. Zero seconds throws DivideByZeroException.
                return FromValue((uint)((((SensorValueUInteger)value2).Value - ((SensorValueUInteger)value1).Value) / totalSeconds));
            }

            return SensorValueFactory.Null;
        }

        protected override uint? Multiply(uint value, double factor)
        {
            return (uint)(value * factor);
        }
    }
}
