using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Ping
{
	/// A snapshot is kept for each end user monitor, allowing the dataservice to return the latest data for a certain end user monitor when requested by the application.
	/// A cache with a key for every end user monitor keeps the latest data available, so we don't need to query the database for every
	/// request on the current data. The snapshot can contain multiple results (in case the sensor checks multiple resources) (in this case PingResult)
	[DataContract]
	public class SensorSnapshot : SensorSnapshotBase
	{
		/// The total number of packets were sent
		[DataMember(Name = "PS")]
		public int PacketsSent { get; set; }

		/// The nr of packets got a reply
		[DataMember(Name = "PR")]
		public int PacketsReceived { get; set; }

		/// The nr of packets that could not be replied properly (due to a timeout or non OK status)
		[DataMember(Name = "PL")]
		public int PacketsLost { get; set; }

		/// The total packetloss percentage during this interval
		[DataMember(Name = "PLP")]
		public int PacketLossPercentage { get; set; }

	    /// The maximum roundtrip time during this interval (for the specified amount of pings)
	    [DataMember(Name = "RX")]
		public long RoundtripMax { get; set; }

		/// The minimum roundtrip time during this sensor run (for the specified amount of pings). Default is 3 pings
		[DataMember(Name = "RN")]
		public long RoundtripMin { get; set; }

	    /// The average roundtrip time during this sensor run (for the specified amount of pings). Default is 3 pings
	    [DataMember(Name = "RA")]
	    public long RoundtripAvg { get; set; }

		/// The resolved IP address for this sensor run. Only used if a hostname was entered as IP adress (or no IP adress at all was entered)
		[DataMember(Name = "IP")]
		public string IPAddressResolved { get; set; }

		/// The timestamp of the calculated result
		[DataMember(Name = "TS")]
		public string _Timestamp { get { return Timestamp.ToString(); } set { Timestamp = NullableDateTime.Parse(value); } }
		/// <summary>
		/// Timestamp is not a data member itself and travels only as the string under "TS", using
		/// ToString and NullableDateTime.Parse. The keys match those in SensorResult for the same
		/// fields. Here PacketLossPercentage and RoundtripAvg are non-nullable, so a null in the
		/// result needs a chosen value before it can be copied in.
		/// </summary>
		public NullableDateTime Timestamp { get; set; }
	}
}
