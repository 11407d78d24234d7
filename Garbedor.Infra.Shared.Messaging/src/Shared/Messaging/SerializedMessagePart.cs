/*
 * Envelope for one message part, made of a type tag and a JSON body. The constructor that takes an
 * IMessagePart records its MessagePartType and serializes it with JsonEngine.ToJson.
 * GetMessagePart reverses this: it picks the concrete class from the type name and calls
 * JsonEngine.FromJson.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class SerializedMessagePart
	{
		/// <summary>
		/// The type tag travels as a string, converted with ToString and MessagePartType.Parse.
		/// </summary>
		[DataMember(Name = "T")]
		public String _Type
		{
			get
			{
				return Type.ToString();
			}
			set
			{
				Type = MessagePartType.Parse(value);
			}
		}

		public MessagePartType Type { get; set; }

		[DataMember(Name = "B")]
		public String Body { get; set; }

		/// <summary>
		/// Type comes from the part's own MessagePartType, so the tag written by this constructor
		/// matches the class that produced the body.
		/// </summary>
		public SerializedMessagePart(IMessagePart part)
		{
			Type = part.MessagePartType;
			Body = JsonEngine.ToJson(part);
		}

		//Constructor needed for parsing from json.
		public SerializedMessagePart()
		{
		}

		public IMessagePart GetMessagePart()
		{
			return Deserialize(Body, Type);
		}

		private static IMessagePart Deserialize(string serialized, MessagePartType messagePartType)
		{
			// Only the Name selects the class, and the version appears only in the error text, so
			// parts of any version are read into the same class. A new part type needs a case
			// here; otherwise reading it throws InvalidOperationException.
			switch (messagePartType.Name)
			{
			case MessagePartType.NameValue.AgentStatusChange:
				return (IMessagePart)JsonEngine.FromJson(serialized, typeof(AgentStatusChange));
			case MessagePartType.NameValue.DeviceResult:
				return (IMessagePart)JsonEngine.FromJson(serialized, typeof(DeviceResultPart));
			case MessagePartType.NameValue.CheckDefs:
				return (IMessagePart)JsonEngine.FromJson(serialized, typeof(CheckDefs));
			case MessagePartType.NameValue.Defs:
				return (IMessagePart)JsonEngine.FromJson(serialized, typeof(Defs));
			case MessagePartType.NameValue.LogEntry:
				return (IMessagePart)JsonEngine.FromJson(serialized, typeof(LogEntry));
			case MessagePartType.NameValue.RequestDef:
				return (IMessagePart)JsonEngine.FromJson(serialized, typeof(RequestDef));
			case MessagePartType.NameValue.SensorStatusChange:
				return (IMessagePart)JsonEngine.FromJson(serialized, typeof(SensorStatusChange));
			case MessagePartType.NameValue.CredentialStoreInfo:
				return (IMessagePart)JsonEngine.FromJson(serialized, typeof(CredentialStoreInfo));
			case MessagePartType.NameValue.AgentControl:
				return (IMessagePart)JsonEngine.FromJson(serialized, typeof(AgentControl));
			case MessagePartType.NameValue.AdhocActionResult:
				return (IMessagePart)JsonEngine.FromJson(serialized, typeof(AdhocActionResult));
			case MessagePartType.NameValue.AgentReleaseData:
				return (IMessagePart)JsonEngine.FromJson(serialized, typeof(AgentReleaseData));
			case MessagePartType.NameValue.AgentUpdateMessage:
				return (IMessagePart)JsonEngine.FromJson(serialized, typeof(AgentUpdateMessage));
			default:
				throw new InvalidOperationException(
					$"Unknown MessagePartType {messagePartType.Name}.{messagePartType.Version}.");
			}
		}
	}
}
