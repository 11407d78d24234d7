/*
 * Message part holding one device's data for one DevicePeriod: result strings and StatusInPeriod
 * values, each keyed by GUID. It is tagged DeviceResult version 1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class DeviceResultPart : IMessagePart
	{
		[DataMember(Name = "ID")]
		public Guid DeviceId { get; set; }

		[DataMember(Name = "P")]
		public DevicePeriod Period { get; set; }

		[DataMember(Name = "R")]
		public Dictionary<Guid, String> Results { get; set; }

		[DataMember(Name = "S")]
		public Dictionary<Guid, StatusInPeriod> Statuses { get; set; }

		public MessagePartType MessagePartType => new MessagePartType(MessagePartType.NameValue.DeviceResult, 1);
	}
}
