using System.Linq;
using System.Runtime.Serialization;
using Garbedor.Infra.Sensor.Ping;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Ping
{
	/// The sensor result is returned after each sensor run.
	/// It contains the results of the check (e.g. if there was softfail or error)
	/// If a database is connected to the available, the result can be stored in the database
	[DataContract]
	public class SensorResult : SensorResultBase<StoragePeriodResult>
	{
		/// The total number of packets were sent
	    [DataMember(Name = "PS")]
		public int PacketsSent { get; set; }

	    /// The number of packets that got a reply
	    [DataMember(Name = "PR")]
	    public int PacketsReceived { get; set; }

		/// The number of packets that could not be replied properly (due to a timeout or non OK status)
	    [DataMember(Name = "PL")]
		public int PacketsLost { get; set; }

	    /// The packetloss percentage during this interval
	    [DataMember(Name = "PLP")]
		public int? PacketLossPercentage { get; set; }

	    /// The maximum roundtrip time during this interval (for the specified amount of pings)
	    [DataMember(Name = "RX")]
		public long RoundtripMax { get; set; }

		/// The minimum roundtrip time during this sensor run (for the specified amount of pings). Default is 3 pings
		[DataMember(Name = "RN")]
		public long RoundtripMin { get; set; }

	    /// The average roundtrip time during this sensor run (for the specified amount of pings). Default is 3 pings
	    [DataMember(Name = "RA")]
	    public long? RoundtripAvg { get; set; }

		/// The resolved IP address for this sensor run. Only used if a hostname was entered as IP adress (or no IP adress at all was entered)
		[DataMember(Name = "IP")]
		public string IPAddressResolved { get; set; }

		/// The last time the sensor was run. This can be the reference time from a previous run if the current sensor run resulted
	    /// in an error
		[DataMember(Name = "L")]
		public string _LastTime { get { return LastTime.ToString(); } set { LastTime = NullableDateTime.Parse(value); } }
		/// <summary>
		/// LastTime has no DataMember, so it is serialized only through _LastTime under key "L".
		/// That writes its ToString() form and reads it back with NullableDateTime.Parse, so the
		/// two formats have to stay compatible. The short member names such as "PS", "RA" and
		/// "PLPL" are the serialized keys, and renaming one stops data written under the old name
		/// from being read. The averages and percentages can be null, but the counts cannot.
		/// </summary>
		public NullableDateTime LastTime { get; set; }


		/// The last roundtrip time during this sensor run.
		[DataMember(Name = "RL")]
		public long? RoundtripLast { get; set; }


		/// The packetloss percentage of the final round of pings during the sensor run.
	    [DataMember(Name = "PLPL")]
		public int? PacketLossPercentageLast { get; set; }
	}
}
