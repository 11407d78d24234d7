/*
 * Builds, parses, averages and scales TimeSpan readings, using seconds as the text form.
 * CalculateDerivedValue always gives Null.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFactoryTimeSpan : SensorValueFactory<TimeSpan, SensorValueTimeSpan>
    {
        protected override SensorValue ParseSpecific(string value)
        {
            // The text is a seconds count in the invariant culture, the same form
            // SensorValueTimeSpan.ToString writes, so "90.5" becomes one minute and thirty and a
            // half seconds.
            return FromValue(System.TimeSpan.FromSeconds(double.Parse(value, CultureInfo.InvariantCulture)));
        }

        public override SensorValue FromValue(TimeSpan value)
        {
            return new SensorValueTimeSpan(value);
        }

        public override SensorValue GetAverage(IEnumerable<SensorValue> values)
        {
            values = values.Where(v => v is SensorValueTimeSpan);

            if (values.Count() == 0)
            {
                return SensorValueFactory.Null;
            }

            // Averages the readings' TotalSeconds as doubles and builds a TimeSpan from the mean.
            double avg = values.Cast<SensorValueTimeSpan>().Select(sv => sv.Value.TotalSeconds).Average();
            return FromValue(System.TimeSpan.FromSeconds(avg));
        }

        public override SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds)
        {
            return SensorValueFactory.Null;
        }

        protected override TimeSpan? Multiply(TimeSpan value, double factor)
        {
            // Scales the tick count and truncates to a whole tick.
            return new TimeSpan((long)(value.Ticks * factor));
        }
    }
}
