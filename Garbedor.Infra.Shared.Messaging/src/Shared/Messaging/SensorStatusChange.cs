/*
 * Message part recording the status of one sensor at a timestamp, with StatusInfo values keyed by
 * GUID. It is tagged SensorStatusChange version 1.
 */
using System;
using System.Collections.Generic;
using Garbedor.Shared.Messaging;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class SensorStatusChange : Garbedor.Shared.Messaging.IMessagePart
	{
		[DataMember(Name = "ID")]
		public Guid SensorId { get; set; }

		/// <summary>
		/// The timestamp crosses the wire only as this string. The setter parses it into
		/// TimestampUtc with MessagingDateTime.Parse.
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

		[DataMember(Name = "S")]
		public Dictionary<Guid, StatusInfo> StatusInfos { get; set; }

		public MessagePartType MessagePartType => new MessagePartType(MessagePartType.NameValue.SensorStatusChange, 1);
	}
}
