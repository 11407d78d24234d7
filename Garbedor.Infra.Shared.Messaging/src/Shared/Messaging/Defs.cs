/*
 * Message part that bundles definitions: devices, sensors, sensor types, ad hoc actions and their
 * types, binaries and credentials, along with the ResetAll and ReloadSensors flags. Sensors and ad
 * hoc actions refer to devices and types by GUID instead of nesting them, so related entries are
 * matched across these lists by ID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class Defs : Garbedor.Shared.Messaging.IMessagePart
	{
		[DataMember(Name = "RA")]
		public bool ResetAll { get; set; }

		[DataMember(Name = "RS")]
		public bool ReloadSensors { get; set; }

		[DataMember(Name = "D")]
		public List<DeviceDef> Devices { get; set; }

		[DataMember(Name = "S")]
		public List<SensorDef> Sensors { get; set; }

		[DataMember(Name = "ST")]
		public List<SensorTypeDef> SensorTypes { get; set; }

		[DataMember(Name = "AA")]
		public List<AdhocActionDef> AdhocActions { get; set; }

		[DataMember(Name = "AAT")]
		public List<AdhocActionTypeDef> AdhocActionTypes { get; set; }

		/// <summary>
		/// Binaries maps strings to strings, and CredentialInfos maps string keys to
		/// CredentialInfoDef. This type does not fix the format of the keys.
		/// </summary>
		[DataMember(Name = "B")]
		public Dictionary<String, string> Binaries { get; set; }

		[DataMember(Name = "C")]
		public Dictionary<string, CredentialInfoDef> CredentialInfos { get; set; }

		public MessagePartType MessagePartType => new MessagePartType(MessagePartType.NameValue.Defs, 1);
	}
}
