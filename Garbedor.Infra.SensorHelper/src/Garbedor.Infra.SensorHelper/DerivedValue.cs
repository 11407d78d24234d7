/*
 * Keeps the previous sample of a sensor and derives a new value from it. Each call passes the old
 * value, the new value and the whole seconds between them to the factory for the value's type. The
 * current sample then becomes the baseline. The timestamp is serialized as text through
 * _LastTimestamp.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.SensorHelper
{
    [DataContract]
    public class DerivedValue
    {
        [DataMember]
        public string _LastTimestamp
        {
            get { return LastTimestamp.ToString(); }
            set { LastTimestamp = NullableDateTime.Parse(value); }
        }
        public NullableDateTime LastTimestamp { get; set; }

        [DataMember]
        public string LastValue { get; set; }


        public SensorValue GetDerivedValue(SensorValue value, NullableDateTime timestamp)
        {
            SensorValue derivedValue;

            if (value.HasValue && LastTimestamp.HasValue)
            {
                var elapsedSeconds = (int)((TimeSpan)(timestamp.Value - LastTimestamp.Value)).TotalSeconds;
                // A gap under one whole second returns Null and keeps the old baseline; for
                // example, 0.6 s truncates to 0. The same happens when the timestamp is older than
                // the baseline.
                if (elapsedSeconds < 1)
                {
                    return SensorValueFactory.Null;
                }

                var valueFactory = SensorValueFactory.FromType(value.Type);
                var previousValue = valueFactory.Parse(LastValue);
                derivedValue = valueFactory.CalculateDerivedValue(previousValue, value, elapsedSeconds);
            }
            else
            {
                derivedValue = SensorValueFactory.Null;
            }

            LastValue = value.ToString();
            LastTimestamp = timestamp;
            return derivedValue;
        }
    }
}
