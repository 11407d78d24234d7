/*
 * Holds a uint reading, printed with the invariant culture and typed DataFeedDefType.UInteger. It
 * is countable, and singular only at exactly 1. The internal constructor limits creation to this
 * assembly, for example SensorValueFactoryUInteger.
 */
using System.Globalization;

namespace Garbedor.Infra.Shared
{
    public class SensorValueUInteger : SensorValue<uint>
    {
        internal SensorValueUInteger(uint value)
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
                return DataFeedDefType.UInteger;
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
