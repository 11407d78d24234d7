/*
 * Holds a TimeSpan reading and writes it as total seconds in the invariant culture, so a minute
 * and a half prints "90", the form SensorValueFactoryTimeSpan parses back. It is neither countable
 * nor singular.
 */
using System;
using System.Globalization;

namespace Garbedor.Infra.Shared
{
    public class SensorValueTimeSpan : SensorValue<TimeSpan>
    {
        public SensorValueTimeSpan(TimeSpan value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value.TotalSeconds.ToString(CultureInfo.InvariantCulture);
        }

        public override DataFeedDefType Type
        {
            get
            {
                return DataFeedDefType.TimeSpan;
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
