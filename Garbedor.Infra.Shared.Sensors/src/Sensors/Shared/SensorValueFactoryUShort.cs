/*
 * Builds, parses, averages and scales ushort readings. CalculateDerivedValue always gives Null.
 */
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFactoryUShort : SensorValueFactory<ushort, SensorValueUShort>
    {
        protected override SensorValue ParseSpecific(string value)
        {
            return FromValue(ushort.Parse(value, CultureInfo.InvariantCulture));
        }

        public override SensorValue FromValue(ushort value)
        {
            return new SensorValueUShort(value);
        }

        public override SensorValue GetAverage(IEnumerable<SensorValue> values)
        {
            values = values.Where(v => v is SensorValueUShort);

            if (values.Count() == 0)
            {
                return SensorValueFactory.Null;
            }

            // Widened to int because Enumerable.Average has no ushort overload. The double mean is
            // truncated, so 1 and 2 average to 1.
            ushort avg = (ushort)values.Cast<SensorValueUShort>().Select(sv => (int)sv.Value).Average();
            return FromValue(avg);
        }

        public override SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds)
        {
            return SensorValueFactory.Null;
        }

        protected override ushort? Multiply(ushort value, double factor)
        {
            // The double product is truncated to a whole ushort, so 5 times 0.5 gives 2.
            return (ushort)(value * factor);
        }
    }
}
