/*
 * Double sensor value that prints with the invariant culture and reports type code Double; unlike
 * the byte and decimal values it is never singular and never countable, even when it holds exactly
 * 1.
 */
using System;
using System.Globalization;

namespace Garbedor.Infra.Shared
{
    public class SensorValueDouble : SensorValue<double>
    {
        public SensorValueDouble(double value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value.ToString(CultureInfo.InvariantCulture);
        }

        public override DataFeedDefType Type
        {
            get { return DataFeedDefType.Double; }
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
