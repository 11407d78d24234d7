/*
 * Builds, parses, averages and scales ulong readings. It also turns two ulong readings into a
 * per-second rate, giving Null when the reading drops.
 */
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFactoryULong : SensorValueFactory<ulong, SensorValueULong>
    {
        protected override SensorValue ParseSpecific(string value)
        {
            return FromValue(ulong.Parse(value, CultureInfo.InvariantCulture));
        }

        public override SensorValue FromValue(ulong value)
        {
            return new SensorValueULong(value);
        }

        public override SensorValue GetAverage(IEnumerable<SensorValue> values)
        {
            values = values.Where(v => v is SensorValueULong);

            if (values.Count() == 0)
            {
                return SensorValueFactory.Null;
            }

            // Each value is converted to long so Enumerable.Average can be used. The double mean
            // is truncated back to ulong.
            ulong avg = (ulong)values.Cast<SensorValueULong>().Select(sv => (long)sv.Value).Average();
            return FromValue(avg);
        }

        public override SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds)
        {
            if (value1 is SensorValueULong && value2 is SensorValueULong)
            {
                // Guards the unsigned subtraction below, which would otherwise wrap to a huge
                // value instead of going negative.
                if (((SensorValueULong)value2).Value < ((SensorValueULong)value1).Value)
                {
                    return SensorValueFactory.Null;
                }

                // totalSeconds is cast to ulong so the division stays unsigned. 1000 then 1600
                // over 300 gives 2, and zero seconds throws DivideByZeroException.
                return FromValue((((SensorValueULong)value2).Value - ((SensorValueULong)value1).Value) / (ulong)totalSeconds);
            }

            return SensorValueFactory.Null;
        }

        protected override ulong? Multiply(ulong value, double factor)
        {
            return (ulong)(value * factor);
        }
    }
}
