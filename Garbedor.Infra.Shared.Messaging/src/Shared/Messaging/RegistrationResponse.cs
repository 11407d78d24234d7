/*
 * Reply to a registration that carries a user name and a password under the wire names "U" and
 * "P".
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class RegistrationResponse
	{
		[DataMember(Name = "U")]
		public String UserName { get; set; }
		[DataMember(Name = "P")]
		public String Password { get; set; }
	}
}
