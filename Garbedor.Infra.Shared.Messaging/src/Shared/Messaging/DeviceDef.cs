/*
 * Definition of one device: its ID, a sample frequency and offset, a hash, an address and a
 * deletion flag. The sample values are plain Int32 and this type checks no range.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class DeviceDef
	{
		[DataMember(Name = "ID")]
		public Guid DeviceId { get; set; }

		[DataMember(Name = "F")]
		public Int32 SampleFrequency { get; set; }

		[DataMember(Name = "O")]
		public Int32 SampleOffset { get; set; }

		[DataMember(Name = "H")]
		public String Hash { get; set; }

		[DataMember(Name = "X")]
		public Boolean IsDeleted { get; set; }

		[DataMember(Name = "A")]
		public string Address { get; set; }
	}
}
