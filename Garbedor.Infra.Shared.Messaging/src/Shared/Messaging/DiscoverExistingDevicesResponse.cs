/*
 * Response listing the devices found. Each entry has a name, an address, a description, an ID and
 * a type string, plus a flag for whether it runs on the same agent. The DataMembers have no Name,
 * so the property names are used on the wire.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class DiscoverExistingDevicesResponse
	{
		[DataMember]
		public List<DiscoveredDevice> Devices { get; set; }
	}

	[DataContract]
	public class DiscoveredDevice
	{
		[DataMember]
		public String Name { get; set; }
		[DataMember]
		public String Address { get; set; }
		[DataMember]
		public String Description { get; set; }
		[DataMember]
		public Guid DeviceId { get; set; }
		[DataMember]
		public bool RunsOnSameAgent { get; set; }
		[DataMember]
		public String DeviceType { get; set; }
	}
}
