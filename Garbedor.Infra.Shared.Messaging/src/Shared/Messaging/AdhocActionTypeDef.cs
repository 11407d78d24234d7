/*
 * Type definition for ad hoc actions: the inherited binary, dependencies, class and hash, plus its
 * own ID.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class AdhocActionTypeDef : AgentObjectTypeDefBase
	{
		[DataMember(Name = "ID")]
		public Guid AdhocActionTypeId { get; set; }
	}
}
