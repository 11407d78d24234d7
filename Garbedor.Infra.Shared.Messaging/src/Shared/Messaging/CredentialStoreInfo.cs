/*
 * Message part carrying an RSA exponent and an RSA modulus as strings, plus a list of local
 * credential strings. RegistrationRequest also embeds it directly as a property.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class CredentialStoreInfo : Garbedor.Shared.Messaging.IMessagePart
	{
		[DataMember(Name = "E")]
		public String RsaExponent { get; set; }

		[DataMember(Name = "M")]
		public String RsaModulus { get; set; }

		[DataMember(Name = "C")]
		public List<String> LocalCredentialList { get; set; }

		public MessagePartType MessagePartType => new MessagePartType(MessagePartType.NameValue.CredentialStoreInfo, 1);
	}
}
