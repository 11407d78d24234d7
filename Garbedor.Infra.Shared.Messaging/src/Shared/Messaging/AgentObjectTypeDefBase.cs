/*
 * Shared shape of the sensor and ad hoc action type definitions. It holds the main binary, its
 * dependency binaries, a class name and a hash.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public abstract class AgentObjectTypeDefBase
	{
		[DataMember(Name = "B")]
		public BinaryDef Binary { get; set; }

		[DataMember(Name = "D")]
		public List<BinaryDef> Dependencies { get; set; }


		[DataMember(Name = "C")]
		public String Class { get; set; }

		[DataMember(Name = "H")]
		public String Hash { get; set; }

	}
}
