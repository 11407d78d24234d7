/*
 * Message returned with the current time and the time of the next request, both serialized as
 * strings, on top of the inherited version and parts list.
 */
using Garbedor.Shared.Messaging;
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging 
{
	[DataContract]
	public class Response : Message
	{
		[DataMember(Name = "CT")]
		public String _CurrentTime
		{
			get
			{
				return CurrentTime.ToString();
			}
			set
			{
				CurrentTime = MessagingDateTime.Parse(value);
			}
		}

		public MessagingDateTime CurrentTime { get; set; }

		/// <summary>
		/// NextRequest round-trips the same way as CurrentTime, through ToString and
		/// MessagingDateTime.Parse.
		/// </summary>
		[DataMember(Name = "NR")]
		public String _NextRequest
		{
			get
			{
				return NextRequest.ToString();
			}
			set
			{
				NextRequest = MessagingDateTime.Parse(value);
			}
		}

		public MessagingDateTime NextRequest { get; set; }

	}
}
