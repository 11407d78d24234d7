/*
 * Holds one sensor reading as a data contract: the file count, the selected file's name, size and
 * write time, a match count and a value. Timestamps go over the wire as strings through wrapper
 * properties.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.FileWatcher
{
	/// <summary>
	/// This class represents a sample of the file.pm3 sensor.
	/// </summary>
	[DataContract]
	public class Sample : SampleBase
	{
		[DataMember]
		public int FileCount { get; set; }

		[DataMember]
		public string FileName { get; set; }

        [DataMember]
        public Int64? FileSize { get; set; } // Int64 can be NULL

		/// <summary>
		/// Only the string wrapper carries the wire name. The typed property below has no
		/// DataMember, so the timestamp is written through ToString and read back through Parse.
		/// </summary>
		[DataMember(Name = "FileLastWriteTimeUtc")]
		public string _FileLastWriteTimeUtc
		{
			get
			{
				return FileLastWriteTimeUtc.ToString();
			}
			set
			{
				FileLastWriteTimeUtc = Shared.NullableDateTime.Parse(value);
			}
		}
        public Shared.NullableDateTime FileLastWriteTimeUtc { get; set; }

		[DataMember(Name = "UtcNow")]
		public string _UtcNow
		{
			get
			{
				return UtcNow.ToString();
			}
			set
			{
				UtcNow = Shared.NullableDateTime.Parse(value);
			}
		}
        public Shared.NullableDateTime UtcNow { get; set; }

		[DataMember]
        public Int32? MatchCount { get; set; } // Int32 can be NULL
        
        [DataMember]
		public string Value { get; set; }
	}
}
