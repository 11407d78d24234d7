using System;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
	/// <summary>
	/// Sample (from request).
	/// </summary>
	[DataContract]
	public class Sample : SampleBase
	{
		/// <summary>
		/// Total memory in bytes
		/// </summary>
		[DataMember(Name = "T")]
		public Int64 TotalMemory { get; set; }

		/// <summary>
		/// Free memory in bytes
		/// </summary>
		[DataMember(Name = "F")]
		public Int64 FreeMemory { get; set; }

		/// <summary>
		/// Used memory in bytes
		/// </summary>
		[DataMember(Name = "U")]
		public Int64 UsedMemory { get; set; }

		/// <summary>
		/// Used memory in bytes, used in cache, in bytes
		/// </summary>
		[DataMember(Name = "C")]
		public Int64 CacheMemory { get; set; }

		/// <summary>
		/// Gets or sets the IP address that was used at sensor request time. If this has not been resolved in the states, this will be null by default.
		/// </summary>
		[DataMember(Name = "IP")]
		public String IPAddressResolved { get; set; }

		/// <summary>
		/// Gets or sets the timestamp of the sample      
		/// </summary>
		[DataMember(Name = "TS")]
		public String _TimestampUtc
		{
			// TS travels as a string and is rebuilt with NullableDateTime.Parse. ToString and
			// Parse must stay compatible or deserialized timestamps break.
			get { return this.TimestampUtc.ToString(); }
			set { this.TimestampUtc = NullableDateTime.Parse(value); }
		}

		/// <summary>
		/// The timestamp of the sample, serialized through _TimestampUtc.
		/// </summary>
		public NullableDateTime TimestampUtc { get; set; }

		/// <summary>
		/// Percentage of free (unused) memory (0.00 - 100.00), 0 if total memory is 0
		/// </summary>
		public float MemoryFreePercent
		{
			get
			{
				float a = 0;
				// A zero or negative total returns 0 instead of dividing and producing NaN or
				// infinity.
				if (TotalMemory > 0)
				{
					// The double casts avoid integer division truncating to 0. For example, 2 GiB
					// free of 8 GiB total gives 25.00. The result is not clamped, so Free above
					// Total exceeds 100.
					a = (float)Math.Round(((double)FreeMemory / (double)TotalMemory * 100), 2);
				}

				return a;
			}
		}

		/// <summary>
		/// Percentage of used memory (0.00 - 100.00), 0 if total memory is 0
		/// </summary>
		public float MemoryUsedPercent
		{
			get
			{
				float a = 0;
				if (TotalMemory > 0)
				{
					// This uses the same rounding and zero-total rule as MemoryFreePercent.
					a = (float)Math.Round(((double)UsedMemory / (double)TotalMemory * 100), 2);
				}
				return a;
			}
		}

		/// <summary>
		/// Percentage of memory used in cache (0.00 - 100.00), 0 if total memory is 0
		/// </summary>
		public float MemoryCachedPercent
		{
			get
			{
				float a = 0;
				if (TotalMemory > 0)
				{
					a = (float)Math.Round(((double)CacheMemory / (double)TotalMemory * 100), 2);
				}
				return a;
			}
		}


		/// <summary>
		/// Sample.
		/// </summary>
		public Sample()
		{
		}
	}
}
