using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.AgentWatcher
{
	/// <summary>
	/// The snapshot class holds a snapshot of the sensor.
	/// For a disk sensor it could be a percentage or MB counter.
	/// </summary>
	[DataContract]
	public class SensorSnapshot
	{
		/// <summary>
		/// Gets or sets the reason for the status (OK, paused, ...)
		/// </summary>
		[DataMember(Name = "R")]
		public ReasonEnum Reason
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the number of seconds cached for the properties.
		/// </summary>
		[DataMember(Name = "S")]
		public int? SecondsElapsed
		{
			// Nullable, so an absent count stays distinct from zero seconds; an absent Reason
			// reads as Unknown.
			get;
			set;
		}
	}
}
