/*
 * String sensor value typed as a String feed. Value, ToString and GetValue all return the stored
 * text unchanged, and it is neither singular nor countable.
 */
using System;

namespace Garbedor.Infra.Shared
{
    public class SensorValueString : SensorValue
    {
        private readonly string _value;

        public SensorValueString(string value)
        {
            _value = value;
        }

        public string Value
        {
            get { return _value; }
        }

        public override string ToString()
        {
            return _value;
        }

        /// <summary>
        /// string implements IComparable, so the text itself serves as the comparable value.
        /// </summary>
        public override IComparable GetValue()
        {
            return _value;
        }

        public override bool HasValue
        {
            // Reports a value for any stored string, null included.
            get { return true; }
        }

        public override DataFeedDefType Type
        {
            get { return DataFeedDefType.String; }
        }

        public override bool IsSingular
        {
            get { return false; }
        }

        public override bool IsCountable
        {
            get { return false; }
        }
    }
}
