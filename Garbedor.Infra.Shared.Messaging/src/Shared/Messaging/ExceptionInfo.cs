/*
 * Error description made of an ID, a code from the nested ExceptionCode enum and a message. The
 * enum numbers are set explicitly, so reordering the members keeps each code's value.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class ExceptionInfo
	{
		[DataMember(Name = "ID")]
		public Guid ExceptionId { get; set; }

		[DataMember(Name = "C")]
		public ExceptionCode Code { get; set; }

		[DataMember(Name = "M")]
		public String Message { get; set; }

		public enum ExceptionCode
		{
			general = 0,
			user_unknown = 1,
			invalid_agent_version = 2,
			missing_settings_record = 3,
		}
	}
}
