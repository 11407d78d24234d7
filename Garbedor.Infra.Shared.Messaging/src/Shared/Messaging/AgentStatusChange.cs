/*
 * Message part carrying one AgentStatus value, tagged AgentStatusChange version 1 so that
 * SerializedMessagePart can rebuild it by name.
 */
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class AgentStatusChange : Garbedor.Shared.Messaging.IMessagePart
	{
		[DataMember(Name = "S")]
		public AgentStatus Status { get; set; }

		public MessagePartType MessagePartType => new MessagePartType(MessagePartType.NameValue.AgentStatusChange, 1);
	}
}
