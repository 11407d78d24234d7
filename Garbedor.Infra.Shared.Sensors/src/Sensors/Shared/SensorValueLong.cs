/*
 * Holds a long reading in the base _value field, prints it with the invariant culture and reports
 * DataFeedDefType.Long. It is always countable, and singular only when the value is exactly 1.
 */
using System.Globalization;

namespace Garbedor.Infra.Shared
{
    public class SensorValueLong : SensorValue<long>
    {
        public SensorValueLong(long value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value.ToString(CultureInfo.InvariantCulture);
        }

        public override DataFeedDefType Type
        {
            get
            {
                return DataFeedDefType.Long;
            }
        }

        public override bool IsSingular
        {
            get
            {
                return _value == 1;
            }
        }

        public override bool IsCountable
        {
            get
            {
                return true;
            }
        }
    }
}
