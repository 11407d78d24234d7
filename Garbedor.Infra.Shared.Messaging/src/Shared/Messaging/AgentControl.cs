/*
 * Message part carrying a single command string. Its type tag is AgentControl version 1, which
 * SerializedMessagePart uses to deserialize it.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class AgentControl : Garbedor.Shared.Messaging.IMessagePart
	{
		[DataMember(Name = "C")]
		public String Command { get; set; }

		public MessagePartType MessagePartType => new MessagePartType(MessagePartType.NameValue.AgentControl, 1);
	}
}
