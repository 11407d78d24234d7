/*
 * Reference to one binary by name, ID and hash, used both for a type's main binary and for its
 * dependencies.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class BinaryDef
	{
		[DataMember(Name = "N")]
		public String Name { get; set; }

		[DataMember(Name = "ID")]
		public Guid BinaryId { get; set; }

		[DataMember(Name = "H")]
		public String Hash { get; set; }

	}
}
