/*
 * Message part that reports the outcome of one ad hoc action, identified by AdhocActionId. It
 * carries a result string or exception text, plus flags for a final result and for an exception.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class AdhocActionResult : IMessagePart
	{
		[DataMember(Name = "ID")]
		public Guid AdhocActionId { get; set; }

		/// <summary>
		/// Only this string form is serialized. The getter writes TimestampUtc with ToString, and
		/// the setter parses the string back with MessagingDateTime.Parse.
		/// </summary>
		[DataMember(Name = "T")]
		public String _TimestampUtc
		{
			get
			{
				return TimestampUtc.ToString();
			}
			set
			{
				TimestampUtc = MessagingDateTime.Parse(value);
			}
		}

		public MessagingDateTime TimestampUtc { get; set; }

		[DataMember(Name = "R")]
		public String Result { get; set; }

		[DataMember(Name = "ET")]
		public String ExceptionText { get; set; }

		[DataMember(Name = "F")]
		public bool IsFinalResult { get; set; }

		[DataMember(Name = "E")]
		public bool IsException { get; set; }


		/// <summary>
		/// SerializedMessagePart switches on this name to rebuild the part as an AdhocActionResult.
		/// </summary>
		public MessagePartType MessagePartType => new MessagePartType(MessagePartType.NameValue.AdhocActionResult, 1);
	}
}
