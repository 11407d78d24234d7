/*
 * Definition of one sensor. It is linked to its device and its sensor type by GUID, and it carries
 * definition text, separate hashes for the sensor, the device and the type, sample and storage
 * periods, the credential keys it needs, and active and deleted flags.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class SensorDef
	{
		[DataMember(Name = "ID")]
		public Guid SensorId { get; set; }

		[DataMember(Name = "D")]
		public Guid DeviceId { get; set; }

		[DataMember(Name = "T")]
		public Guid SensorTypeId { get; set; }

		[DataMember(Name = "Def")]
		public String Definition { get; set; }

		[DataMember(Name = "SH")]
		public String SensorHash { get; set; }

		[DataMember(Name = "DH")]
		public String DeviceHash { get; set; }

		[DataMember(Name = "STH")]
		public String SensorTypeHash { get; set; }

		/// <summary>
		/// SamplePeriod and StoragePeriod are plain Int32 values, and this type enforces no range
		/// on them.
		/// </summary>
		[DataMember(Name = "P")]
		public Int32 SamplePeriod { get; set; }

		[DataMember(Name = "SVP")]
		public Int32 StoragePeriod { get; set; }

		[DataMember(Name = "C")]
		public List<String> NeededCredentialKeys { get; set; }

		[DataMember(Name = "A")]
		public bool IsActive { get; set; }

		[DataMember(Name = "X")]
		public bool IsDeleted { get; set; }

	}
}
