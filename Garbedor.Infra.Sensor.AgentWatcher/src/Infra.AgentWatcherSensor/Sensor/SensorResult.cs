using System.Runtime.Serialization;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.AgentWatcher
{
	/// <summary>
	/// Based on sensordefinition sends different results, and reaction. e.g. Different input parameters and different calculation steps.
	/// </summary>
	[DataContract]
	public class SensorResult
	{
		/// <summary>
		/// Gets or sets the number of devices.
		/// </summary>
		[DataMember(Name = "D")]
		public int? NumberOfDevices { get; set; }

		/// <summary>
		/// Gets or sets the number of sensors.
		/// </summary>
		[DataMember(Name = "S")]
		public int? NumberOfSensors { get; set; }

		/// <summary>
		/// Gets or sets the check status.
		/// "OK", "WARNING" or "ERROR"
		/// </summary>
		[DataMember(Name = "St")]
		public string Status { get; set; }

		/// <summary>
		/// Gets or sets the reason for the status (OK, paused, ...)
		/// </summary>
		[DataMember(Name = "R")]
		public ReasonEnum Reason { get; set; }
	}
}
