/*
 * Defines a credential check request, with user name, password and language, and its reply: a
 * validity flag plus message.
 */
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
    [DataContract]
    public class UserValidationRequest : IHasCredentials
    {
        /// <summary>
        /// Unnamed DataMember entries serialize under their property names.
        /// </summary>
        [DataMember]
        public string UserName { get; set; }
        [DataMember]
        public string Password { get; set; }
        [DataMember]
        public string Language { get; set; }
    }

    [DataContract]
    public class UserValidationResponse
    {
        [DataMember]
        public bool IsValid { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
