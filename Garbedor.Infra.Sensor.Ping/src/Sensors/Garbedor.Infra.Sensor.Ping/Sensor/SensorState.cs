using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Ping
{
	public class SensorState : StateBase<Sample>
	{

		public string LastSensorStatus { get; set; }	// The latest resulting status (OK or ERROR). This is used to determine if the sensor is currently in an ERROR state or has recovered
		
		public short LastSensorResultCode { get; set; }

		public int LastSensorErrorCode { get; set; }

		public string LastSensorErrorMessage { get; set; }

		public override void Initialize()
		{
			base.Initialize();
			// A fresh state starts as UNKNOWN, so it counts as neither in an ERROR state nor
			// recovered.
			this.LastSensorStatus = "UNKNOWN";
			this.LastSensorResultCode = 0;
			this.LastSensorErrorCode = 0;
			this.LastSensorErrorMessage = string.Empty;
		}
	}
}
