using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
    [DataContract]
    public class UserValidationRequest : IHasCredentials
    {
        public string UserName { get; set; }
        public string Password { get; set; }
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
