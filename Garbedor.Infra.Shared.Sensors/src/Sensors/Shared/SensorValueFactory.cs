/*
 * Typed base for the numeric and TimeSpan factories. Subclasses supply construction from a plain T
 * and scaling of a T. This class uses those to accept nullable, boxed and already-wrapped values,
 * and maps missing or mismatched input to SensorValueFactory.Null.
 */
using System;

namespace Garbedor.Infra.Shared
{
    public abstract class SensorValueFactory<T, TSensorValue> : SensorValueFactory where T : struct, IComparable where TSensorValue : SensorValue<T>
    {
        public abstract SensorValue FromValue(T value);

        protected abstract T? Multiply(T value, double factor);

        public SensorValue FromValue(T? value)
        {
            if (!value.HasValue)
            {
                return SensorValueFactory.Null;
            }

            if (value.HasValue)
            {
                return FromValue(value.Value);
            }

            return SensorValueFactory.Null;
        }

        public override SensorValue FromObject(object value)
        {
            if (value == null)
            {
                return SensorValueFactory.Null;
            }

            // Unboxing needs the exact type, so a boxed int passed to a long factory throws
            // InvalidCastException.
            return FromValue((T)value);
        }

        public override SensorValue Multiply(SensorValue sensorValue, double factor)
        {
            if (sensorValue is TSensorValue s)
            {
                T value = s.Value;

                // The typed Multiply returns T?, so passing it through FromValue(T?) turns a null
                // product into Null.
                return FromValue(Multiply(value, factor));
            }

            return SensorValueFactory.Null;
        }
    }
}
