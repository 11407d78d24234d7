/*
 * Message part describing an agent release. It carries a version number, a download URL, a file
 * name, a file hash and a file count, and AgentGuardUpdate flags a guard update.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class AgentReleaseData : Garbedor.Shared.Messaging.IMessagePart
	{
		[DataMember(Name = "NV")]
		public String VersionNumber { get; set; }

		[DataMember(Name = "DU")]
		public String DownloadUrl { get; set; }

		[DataMember(Name = "AGU")]
		public bool AgentGuardUpdate { get; set; }

		[DataMember(Name = "FN")]
		public String FileName { get; set; }

		[DataMember(Name = "FH")]
		public String FileHash { get; set; }

		/// <summary>
		/// The hash algorithm is a nullable Int16, so a release record may leave the algorithm code
		/// out while still carrying FileHash.
		/// </summary>
		[DataMember(Name = "FHA")]
		public Int16? FileHashAlgorithm { get; set; }

		[DataMember(Name = "FC")]
		public Int32 FileCount { get; set; }

		public MessagePartType MessagePartType => new MessagePartType(MessagePartType.NameValue.AgentReleaseData, 1);
	}
}
