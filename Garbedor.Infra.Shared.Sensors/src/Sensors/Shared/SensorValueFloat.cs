/*
 * Float sensor value printed with the invariant culture, so the decimal separator is always a dot.
 * It is typed as a Float feed and is neither singular nor countable.
 */
using System.Globalization;

namespace Garbedor.Infra.Shared
{
    public class SensorValueFloat : SensorValue<float>
    {
        public SensorValueFloat(float value)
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
                return DataFeedDefType.Float;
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
