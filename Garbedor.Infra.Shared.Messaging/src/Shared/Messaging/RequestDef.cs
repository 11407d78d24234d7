/*
 * Message part that asks for one definition by kind, ID, name and hash. RequestDefPartType selects
 * a binary, a sensor type, a device, credentials or an ad hoc action type.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class RequestDef : Garbedor.Shared.Messaging.IMessagePart
	{
		[DataMember(Name = "T")]
		public RequestDefPartType Type { get; set; }

		[DataMember(Name = "ID")]
		public Guid Id { get; set; }

		[DataMember(Name = "N")]
		public String Name { get; set; }

		[DataMember(Name = "H")]
		public String Hash { get; set; }

		public MessagePartType MessagePartType => new MessagePartType(MessagePartType.NameValue.RequestDef, 1);

		/// <summary>
		/// The numeric values are set explicitly, so each kind's code does not depend on the member
		/// order.
		/// </summary>
		public enum RequestDefPartType
		{
			Binary = 0,
			SensorType = 1,
			Device = 2,
			Credentials = 3,
			AdhocActionType = 4,
		}
	}
}
