using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Ping
{
	/// <summary>
	/// The DataMember names are the stored names of these fields. Renaming them stops existing
	/// definitions from being read.
	/// </summary>
	[Guid("3C0F8E34-7D52-4B1B-9C0B-1F6B5E2A9D41")]
	[DataContract]
	public class PingSensorDefinition : DefinitionBase
	{
		/// The number of pings sent in one sample. Default is 3 pings
		[DataMember(Name = "N")]
		[Range(1, 10)]
		public int NumberOfPings { get; set; }

		/// Timeout of one ping in milliseconds
		[DataMember(Name = "T")]
		[Range(0, 60000)]
		public int Timeout { get; set; }

		/// Average roundtrip (ms) above which the sensor gives a warning
		[DataMember(Name = "WL1")]
		public int? RoundtripWarningLevel { get; set; }

		/// Average roundtrip (ms) above which the sensor gives an error
		[DataMember(Name = "EL1")]
		public int? RoundtripErrorLevel { get; set; }

		/// Packet loss (%) above which the sensor gives a warning
		[DataMember(Name = "WL2")]
		[Range(0, 100)]
		public int? PacketLossWarningLevelPercent { get; set; }

		/// Packet loss (%) above which the sensor gives an error
		[DataMember(Name = "EL2")]
		[Range(0, 100)]
		public int? PacketLossErrorLevelPercent { get; set; }

		/// <summary>
		/// These defaults apply only when the object is built through this constructor.
		/// DataContractSerializer does not run constructors when it deserializes.
		/// </summary>
		public PingSensorDefinition()
		{
			NumberOfPings = 3;
			Timeout = 1000;
		}
	}
}
