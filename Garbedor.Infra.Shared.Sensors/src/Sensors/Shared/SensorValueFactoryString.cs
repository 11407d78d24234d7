/*
 * Handles text readings and derives directly from SensorValueFactory, not from the typed base.
 * Averaging, rates and scaling give Null for text.
 */
using System.Collections.Generic;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFactoryString : SensorValueFactory
    {
        protected override SensorValue ParseSpecific(string value)
        {
            return FromValue(value);
        }

        public SensorValue FromValue(string value)
        {
            // Empty or whitespace-only text gives Null instead of a string reading, so parsing "
            // " yields no value.
            if (string.IsNullOrWhiteSpace(value))
            {
                return SensorValueFactory.Null;
            }

            return new SensorValueString(value);
        }

        public override SensorValue GetAverage(IEnumerable<SensorValue> values)
        {
            return SensorValueFactory.Null;
        }

        public override SensorValue FromObject(object value)
        {
            if (value == null)
            {
                return SensorValueFactory.Null;
            }

            // Any non-null object is stored as its ToString text, so a boxed 42 becomes the
            // reading "42".
            return FromValue(value.ToString());
        }

        public override SensorValue CalculateDerivedValue(SensorValue value1, SensorValue value2, int totalSeconds)
        {
            return SensorValueFactory.Null;
        }

        public override SensorValue Multiply(SensorValue value, double factor)
        {
            return SensorValueFactory.Null;
        }
    }
}
