/*
 * Serializable definition of one ad hoc action, carried in the Defs part. It is linked to its type
 * by AdhocActionTypeId, and it holds definition text, the credential keys it needs, hashes and a
 * deletion flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class AdhocActionDef
	{

		[DataMember(Name = "ID")]
		public Guid AdhocActionId { get; set; }

		[DataMember(Name = "C")]
		public List<String> NeededCredentialKeys { get; set; }

		[DataMember(Name = "AH")]
		public String AdhocActionHash { get; set; }

		[DataMember(Name = "T")]
		public Guid AdhocActionTypeId { get; set; }

		[DataMember(Name = "AATH")]
		public String AdhocActionTypeHash { get; set; }

		[DataMember(Name = "X")]
		public bool IsDeleted { get; set; }

		[DataMember(Name = "Def")]
		public String Definition { get; set; }

	}
}
