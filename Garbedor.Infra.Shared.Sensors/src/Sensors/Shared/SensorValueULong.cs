/*
 * Holds a ulong reading, printed with the invariant culture and typed DataFeedDefType.ULong. It is
 * countable, and singular only at exactly 1. The internal constructor limits creation to this
 * assembly, for example SensorValueFactoryULong.
 */
using System.Globalization;

namespace Garbedor.Infra.Shared
{
    public class SensorValueULong : SensorValue<ulong>
    {
        internal SensorValueULong(ulong value)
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
                return DataFeedDefType.ULong;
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
