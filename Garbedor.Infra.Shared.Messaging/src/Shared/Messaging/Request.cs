/*
 * Message sent with credentials and agent details: the user name, password and operating system,
 * the agent and guard versions as ComposedVersion, the product versions and descriptions. These
 * sit on top of the inherited version and parts list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class Request : Message, IHasCredentials, IRequestWithAgentVersion
	{
		[DataMember(Name = "U")]
		public String UserName { get; set; }

		[DataMember(Name = "P")]
		public String Password { get; set; }

		[DataMember(Name = "AT")]
		public String OperatingSystem { get; set; }

		/// <summary>
		/// Both ComposedVersion properties cross the wire only through these string wrappers, using
		/// ToString and ComposedVersion.Parse. The typed properties themselves have no DataMember.
		/// </summary>
		[DataMember(Name = "AV")]
		public String _AgentVersion
		{
			get
			{
				return AgentVersion.ToString();
			}
			set
			{
				AgentVersion = ComposedVersion.Parse(value);
			}
		}
		public ComposedVersion AgentVersion { get; set; }

		[DataMember(Name = "GV")]
		public String _AgentGuardVersion
		{
			get
			{
				return AgentGuardVersion.ToString();
			}
			set
			{
				AgentGuardVersion = ComposedVersion.Parse(value);
			}
		}
		public ComposedVersion AgentGuardVersion { get; set; }

		/// <summary>
		/// ProductVersion and ProductGuardVersion stay plain strings, unlike the agent versions.
		/// </summary>
		[DataMember(Name = "PV")]
		public String ProductVersion { get; set; }

		[DataMember(Name = "PGV")]
		public String ProductGuardVersion { get; set; }

		[DataMember(Name = "D")]
		public Dictionary<String, String> Descriptions { get; set; }
	}
}
