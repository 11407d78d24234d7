/*
 * Registration request carrying agent details: descriptions, the operating system, the agent and
 * product versions, a version number and the credential store info.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class RegistrationRequest : IHasCredentials, IRequestWithAgentVersion
	{
		/// <summary>
		/// UserName and Password have no DataMember attribute, so data contract serialization
		/// leaves them out of the serialized form.
		/// </summary>
		public String UserName { get; set; }

		public String Password { get; set; }

		[DataMember(Name = "D")]
		public Dictionary<String, String> RegistrationDescriptions { get; set; }
		
		[DataMember(Name = "AT")]
		public String OperatingSystem { get; set; }
		
		/// <summary>
		/// Only this string form of AgentVersion is serialized. It is converted with ToString and
		/// ComposedVersion.Parse.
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
		public ComposedVersion AgentVersion{ get; set; }

		[DataMember(Name = "APV")]
		public String ProductVersion { get; set; }

		[DataMember(Name = "V")]
		public int Version { get; set; }

		[DataMember(Name = "C")]
		public CredentialStoreInfo CredentialStoreInfo { get; set; }
	}
}
