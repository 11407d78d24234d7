/*
 * Message part carrying only a sensor hash string, tagged CheckDefs version 1 for
 * SerializedMessagePart.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class CheckDefs : Garbedor.Shared.Messaging.IMessagePart
	{
		[DataMember(Name = "H")]
		public String SensorHash { get; set; }

		public MessagePartType MessagePartType => new MessagePartType(MessagePartType.NameValue.CheckDefs, 1);
	}
}
