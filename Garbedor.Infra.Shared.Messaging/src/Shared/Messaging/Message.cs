/*
 * Abstract base of Request and Response. It holds a version number and a list of
 * SerializedMessagePart entries, each of which carries one part's type tag and JSON body.
 */
using System;
using System.Collections.Generic;
using Garbedor.Shared.Messaging;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging 
{
	[DataContract]
	public abstract class Message
	{
		[DataMember(Name = "V")]
		public int Version { get; set; }

		[DataMember(Name = "MPs")]
		public List<SerializedMessagePart> MessageParts { get; set; }

	}
}
