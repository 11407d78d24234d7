/*
 * Keeps the sensor's state between runs on top of StateBase over Sample: the last sample time, the
 * last status, result and error codes, the last file content and the derived values. Initialize
 * first runs the base initialization, then resets these fields to an OK, empty starting state.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;
using Shared = Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.FileWatcher
{
    [DataContract]
    public class SensorState : StateBase<Sample>
    {
		/// <summary>
		/// Only this string form is serialized, and LastSampleTime is rebuilt from it by Parse when
		/// the state is read back.
		/// </summary>
		[DataMember(Name = "LastSampleTime")]
		public string _LastSampleTime
		{
			get
			{
				return LastSampleTime.ToString();
			}
			set
			{
				LastSampleTime = Shared.NullableDateTime.Parse(value);
			}
		}
        public Shared.NullableDateTime LastSampleTime { get; set; }

        [DataMember]
        public string LastSensorStatus { get; set; }

        [DataMember]
        public short LastSensorResultCode { get; set; }

        [DataMember]
        public int LastSensorErrorCode { get; set; }

        [DataMember]
        public string LastSensorErrorMessage { get; set; }

        [DataMember]
        public string LastFileContent { get; set; }

        // Derived sensor values are stored in the state of the sensor. This way they are always available for rule evaluation.
        private DerivedValue _derivedValue = new DerivedValue();

        [DataMember]
        public DerivedValue DerivedValue
        {
            get { return _derivedValue; }
            set { _derivedValue = value; }
        }

        public override void Initialize()
        {
            base.Initialize();

            LastSampleTime = Shared.NullableDateTime.Create(null);
            LastSensorStatus = "OK";
            // Both codes start at ResultCode.OK, which is 0. The enum is cast to int even though
            // LastSensorResultCode is a short.
            LastSensorResultCode = (int)ResultCode.OK;
            LastSensorErrorCode = (int)ResultCode.OK;
            LastSensorErrorMessage = String.Empty;
            LastFileContent = null;
        }
    }
}
