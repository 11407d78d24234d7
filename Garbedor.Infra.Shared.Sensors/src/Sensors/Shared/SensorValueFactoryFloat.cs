/*
 * Builds, parses, averages and scales float readings. CalculateDerivedValue always gives Null.
 */
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFactoryFloat : SensorValueFactory<float, SensorValueFloat>
    {
        protected override SensorValue ParseSpecific(string value)
        {
            return FromValue(float.Parse(value, CultureInfo.InvariantCulture));
        }

        public override SensorValue FromValue(float value)
        {
            return new SensorValueFloat(value);
        }

        public override SensorValue GetAverage(IEnumerable<SensorValue> values)
        {
            values = values.Where(v => v is SensorValueFloat);

            if (values.Count() == 0)
            {
                return SensorValueFactory.Null;
            }

            // The float overload of Average already returns a float, so no cast is needed.
            float avg = values.Cast<SensorValueFloat>().Select(sv => sv.Value).Average();
            return FromValue(avg);
        }

        public override SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds)
        {
            return SensorValueFactory.Null;
        }

        protected override float? Multiply(float value, double factor)
        {
            // The float is widened to double for the product. The cast back rounds to float
            // precision, and a product beyond float range becomes infinity.
            return (float)(value * factor);
        }
    }
}
