/*
 * Type definition for sensors: the inherited binary data plus a sensor type ID.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class SensorTypeDef : AgentObjectTypeDefBase
	{
		[DataMember(Name = "ID")]
		public Guid SensorTypeId { get; set; }

	}
}
