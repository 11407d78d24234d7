/*
 * Pair of strings named as an encrypted user ID and password. Defs.CredentialInfos stores these
 * under string keys.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class CredentialInfoDef 
	{
		[DataMember(Name = "U")]
		public String EncryptedUid { get; set; }

		[DataMember(Name = "P")]
		public String EncryptedPwd { get; set; }

	}
}
