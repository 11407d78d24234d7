/*
 * Stands for a reading with no value: empty text, a null GetValue, and false for HasValue,
 * IsSingular and IsCountable. Reading Type throws InvalidOperationException, so callers must check
 * HasValue first.
 */
using System;

namespace Garbedor.Infra.Shared
{
    public class SensorValueNull : SensorValue
    {
        /// <summary>
        /// The internal constructor limits creation to this assembly.
        /// </summary>
        internal SensorValueNull() { }

        public override string ToString()
        {
            return string.Empty;
        }

        public override IComparable GetValue()
        {
            return null;
        }

        public override DataFeedDefType Type
        {
            get
            {
                throw new InvalidOperationException("Null SensorValue does not have a type.");
            }
        }

        public override bool HasValue
        {
            get
            {
                return false;
            }
        }

        public override bool IsSingular
        {
            get
            {
                return false;
            }
        }

        public override bool IsCountable
        {
            get
            {
                return false;
            }
        }
    }
}
