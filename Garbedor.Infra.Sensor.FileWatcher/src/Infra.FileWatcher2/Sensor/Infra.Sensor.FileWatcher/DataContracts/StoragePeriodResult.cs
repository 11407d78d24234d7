/*
 * Per-period data contract pairing a file count with a string value under short wire names.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.FileWatcher
{
	[DataContract]
	public class StoragePeriodResult
	{
		[DataMember(Name="FC")]
		public int FileCount { get; set; }

		[DataMember(Name="V")]
		public string Value { get; set; }
	}
}
