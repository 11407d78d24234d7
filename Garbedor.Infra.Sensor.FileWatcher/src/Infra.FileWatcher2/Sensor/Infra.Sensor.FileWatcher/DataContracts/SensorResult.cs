using System;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;
using Shared = Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.FileWatcher
{
	/// <summary>
	/// This class represents a ten minute aggregated result of the file.pm3 sensor.
	/// <para>A tenminutely ahoy file is created of this class.</para>
	/// </summary>
	[DataContract]
	public class SensorResult : SensorResultBase<StoragePeriodResult>
	{
		/// <summary>
		/// The short DataMember names are what gets written to the file. Renaming one changes the
		/// stored format, so shared fields keep the same keys as SensorSnapshot.
		/// </summary>
		[DataMember(Name="FC")]
		public int FileCount { get; set; }

		[DataMember(Name="FN")]
		public string FileName { get; set; }

		[DataMember(Name="FS")]
		public Int64? FileSize { get; set; } // Int64 can be NULL

		[DataMember(Name="FWT")]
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

		[DataMember(Name="UTC")]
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

        [DataMember(Name = "FCNT")]
        [Shared.Blob] // this tells the archive to save this string property in OSS Blob Storage and and ID to its data file
		public string FileContent { get; set; }

		[DataMember(Name="C")]
		public int SampleCount { get; set; }

		/// <summary>
		/// Min, Max and Avg are stored as strings, not numbers.
		/// </summary>
		[DataMember(Name="N")]
		public string Min { get; set; }

		[DataMember(Name="X")]
		public string Max { get; set; }

		[DataMember(Name="A")]
		public string Avg { get; set; }

		[DataMember(Name="V")]
		public string LastValue { get; set; }

		/// <summary>
		/// LastTime is written as a string under L and parsed back into a NullableDateTime on read.
		/// </summary>
		[DataMember(Name="L")]
		public string _LastTime
		{
			get
			{
				return LastTime.ToString();
			}
			set
			{
				LastTime = Shared.NullableDateTime.Parse(value);
			}
		}
        public Shared.NullableDateTime LastTime { get; set; }
    }
}
