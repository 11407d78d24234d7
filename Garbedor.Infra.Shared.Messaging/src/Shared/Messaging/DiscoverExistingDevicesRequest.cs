/*
 * Request carrying a user name and password for device discovery. Its DataMembers have no Name, so
 * the property names are used on the wire.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class DiscoverExistingDevicesRequest : IHasCredentials
	{
		[DataMember]
		public String UserName { get; set; }
		[DataMember]
		public String Password { get; set; }

	}
}
