using System.Linq;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.Ping
{
	// A sample is used to create an average over time. 
	// This sample is used to store the roundtrip time and packetloss percentage during a certain time frame (the storage period)
	[DataContract]
	public class Sample : SampleBase
	{
		// Only used to determine if a result was from a different IPAddress (when multiple ip adresses are resolved)
		[DataMember]
		public string IPAddressResolved { get; set; }

		/// <summary>
		/// Timestamp is serialized only through this string, because the NullableDateTime property
		/// has no DataMember.
		/// </summary>
		[DataMember(Name = "Timestamp")]
		public string _Timestamp { get { return Timestamp.ToString(); } set { Timestamp = NullableDateTime.Parse(value); } }
		public NullableDateTime Timestamp { get; set; }

		/// The average roundtrip time in ms for one ping
		[DataMember]
		public long RoundtripAvg { get; set; }

		/// The minimum roundtrip time in ms
		[DataMember]
		public long RoundtripMin { get; set; }

		/// The maximum roundtrip time in ms
		[DataMember]
		public long RoundtripMax { get; set; }

		/// The number of pings that could not be replied properly (due to a timeout or non OK status)
		[DataMember]
		public int PacketsLost { get; set; }

		/// The number of pings that got a reply
		[DataMember]
		public int PacketsReceived { get; set; }

		/// The number of pings that were send to the pingtarget during this sample
		[DataMember]
		public int PacketsSent { get; set; }

		/// The total packetloss (in percent) during this sample
		public int PacketLossPercentage
		{
			// This property is not a data member; it is recomputed from the counts after
			// deserialization.
			get
			{
				// Without this guard a sample with no pings sent would throw on division by zero,
				// so it reports 0 instead.
				if (PacketsSent > 0)
				{
					// Multiplying before dividing keeps precision, and the integer division
					// truncates: 1 lost of 3 sent gives 33, and 2 of 3 gives 66.
					return (PacketsLost * 100) / PacketsSent;
				}

				return 0;
			}
		}

		[DataMember]
		public int ErrorCode { get; set; }

		[DataMember]
		public string ErrorMessage { get; set; }
	}
}
