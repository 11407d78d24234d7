using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Ping
{
	/// After each sensorrun the sensor result is returned to the datamanager. The datamanager will handle communication to the database.
	/// The database will save all the results returned by all the sensors, so you can view a history of the checks the sensor has performed.
	/// For big sensors this will result in a very large database (every resource the sensor checks is one record in the database)
	/// A <c>StoragePeriodResult</c> contains the latest stored result for an interval
	[DataContract]
	public class StoragePeriodResult 
	{
		/// The average roundtrip time during this interval (for the specified amount of pings). Default is 3 pings
		[DataMember(Name = "RA")]
	    public long? RoundtripAvg { get; set; }

		/// The total packetloss percentage during this interval
		[DataMember(Name = "PLP")]
	    public int? PacketLossPercentage { get; set; }

	}
}
