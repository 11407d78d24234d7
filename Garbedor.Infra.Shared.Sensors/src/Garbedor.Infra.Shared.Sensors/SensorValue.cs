/*
 * Abstract base for all sensor values: each one exposes its raw value as an IComparable, whether
 * it holds data, its type code, and two flags whose meaning each subclass defines. The internal
 * constructor keeps subclasses inside this assembly. CompareTo compares the raw values directly,
 * while the * operator hands non-empty values to the factory for their type and turns empty ones
 * into a new null value.
 */
using System;

namespace Garbedor.Infra.Shared
{
    /// <summary>
    /// Immutable value object representing a value in the system.
    /// </summary>
    public abstract class SensorValue : IComparable
    {
        public abstract override string ToString();

        public abstract IComparable GetValue();

        public abstract bool HasValue { get; }

        public abstract DataFeedDefType Type { get; }

        public abstract bool IsSingular { get; }

        public abstract bool IsCountable { get; }

        internal SensorValue()
        {
        }

        public int CompareTo(object obj)
        {
            var sv = obj as SensorValue;
            if (sv == null)
            {
                throw new InvalidOperationException(string.Format("Unable to compare objects of types {0} and {1}.", GetType(), obj.GetType()));
            }

            // Raw values of different CLR types make this compare throw ArgumentException, e.g. an
            // int value against a double value.
            return GetValue().CompareTo(sv.GetValue());
        }
    
        public static SensorValue operator *(SensorValue sv, double d)
        {
            if (sv.HasValue)
            {
                var factory = SensorValueFactory.FromType(sv.Type);
                return factory.Multiply(sv, d);
            }
            else
            {
                return SensorValueFactory.Null;
            }
        } 
    }
}
