/*
 * Builds, parses, averages and scales decimal readings. There is no rate of change, so
 * CalculateDerivedValue gives Null.
 */
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFactoryDecimal : SensorValueFactory<decimal, SensorValueDecimal>
    {
        protected override SensorValue ParseSpecific(string value)
        {
            return FromValue(decimal.Parse(value, CultureInfo.InvariantCulture));
        }

        public override SensorValue FromValue(decimal value)
        {
            return new SensorValueDecimal(value);
        }

        public override SensorValue GetAverage(IEnumerable<SensorValue> values)
        {
            values = values.Where(v => v is SensorValueDecimal);

            if (values.Count() == 0)
            {
                return SensorValueFactory.Null;
            }

            // Decimal Average is computed in decimal, with no widening or truncation, unlike the
            // integral factories.
            decimal avg = values.Cast<SensorValueDecimal>().Select(sv => sv.Value).Average();
            return FromValue(avg);
        }

        public override SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds)
        {
            return SensorValueFactory.Null;
        }

        protected override decimal? Multiply(decimal value, double factor)
        {
            // Scaling goes through double, so the result has only double precision. The cast back
            // throws OverflowException if the product is out of decimal range or not a number.
            return (decimal)((double)value * factor);
        }
    }
}
