/*
 * Builds, parses, averages and scales double readings with no rounding. CalculateDerivedValue
 * always gives Null.
 */
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFactoryDouble : SensorValueFactory<double, SensorValueDouble>
    {
        protected override SensorValue ParseSpecific(string value)
        {
            // The invariant culture reads a dot as the decimal separator, so "2.5" parses the same
            // on any machine.
            return FromValue(double.Parse(value, CultureInfo.InvariantCulture));
        }

        public override SensorValue FromValue(double value)
        {
            return new SensorValueDouble(value);
        }

        public override SensorValue GetAverage(IEnumerable<SensorValue> values)
        {
            values = values.Where(v => v is SensorValueDouble);

            // Needed because Enumerable.Average throws InvalidOperationException on an empty
            // sequence, which is what remains when no reading is a double.
            if (values.Count() == 0)
            {
                return SensorValueFactory.Null;
            }

            double avg = values.Cast<SensorValueDouble>().Select(sv => sv.Value).Average();
            return FromValue(avg);
        }

        public override SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds)
        {
            return SensorValueFactory.Null;
        }

        protected override double? Multiply(double value, double factor)
        {
            return value * factor;
        }
    }
}
