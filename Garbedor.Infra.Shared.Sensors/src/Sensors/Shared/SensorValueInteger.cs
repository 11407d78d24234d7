/*
 * Integer sensor value printed with the invariant culture and typed as an Integer feed. It is
 * countable.
 */
using System.Globalization;

namespace Garbedor.Infra.Shared
{
    public class SensorValueInteger : SensorValue<int>
    {
        public SensorValueInteger(int value)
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
                return DataFeedDefType.Integer;
            }
        }

        public override bool IsSingular
        {
            get
            {
                // Only exactly 1 is singular; 0, 2 and -1 are not.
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
