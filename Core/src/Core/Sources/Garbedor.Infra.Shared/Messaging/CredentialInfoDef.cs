/*
 * Data contract carrying the two credential strings, EncryptedUid and EncryptedPwd, under the JSON
 * keys "U" and "P".
 */
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
  [DataContract]
  public class CredentialInfoDef
  {
    [DataMember(Name="U")]
    public string EncryptedUid { get; set; }

    [DataMember(Name="P")]
    public string EncryptedPwd { get; set; }
  }
}
