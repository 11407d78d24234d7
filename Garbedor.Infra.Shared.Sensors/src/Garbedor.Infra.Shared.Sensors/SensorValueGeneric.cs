/*
 * Typed base for sensor values that wrap a struct: subclasses set the field, GetValue returns it
 * boxed, Value returns it typed, and HasValue is always true.
 */
using System;

namespace Garbedor.Infra.Shared
{
    public abstract class SensorValue<T> : SensorValue where T : struct, IComparable
    {
        protected T _value;

        public override IComparable GetValue()
        {
            return _value;
        }

        public T Value
        {
            get { return _value; }
        }

        public override bool HasValue
        {
            get { return true; }
        }
    }
}
