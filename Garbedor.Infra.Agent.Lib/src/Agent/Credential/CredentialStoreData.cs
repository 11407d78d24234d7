/*
 * Holds the credential store's saved state: the RSA private key parameters and the locally entered
 * credentials, which CredentialStore writes and reads as one JSON string. It implements
 * IRsaPrivateParameters, so the store passes it directly as the decryption key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace Garbedor.Infra.Agent.Lib.Security.Credential
{
    [DataContract()]
    public class CredentialStoreData : IRsaPrivateParameters
    {
        [DataMember] public byte[] D { get; set; }
        [DataMember] public byte[] DP { get; set; }
        [DataMember] public byte[] DQ {  get; set; }
        [DataMember] public byte[] InverseQ { get; set; }
        [DataMember] public byte[] P { get; set; }
        [DataMember] public byte[] Q { get; set; }
        [DataMember] public byte[] Exponent { get; set; }
        [DataMember] public byte[] Modulus { get; set; }
        [DataMember] public Dictionary<string, LocalCredentialInfo> LocalCredentialInfos { get; set; }    

        /// <summary>
        /// Every instance built through a constructor starts with an empty, non-null credential
        /// dictionary.
        /// </summary>
        public CredentialStoreData()
        {
            LocalCredentialInfos = new Dictionary<string, LocalCredentialInfo>();
        }

        /// <summary>
        /// Copies each RSA field's array reference from the exported parameters. Chaining to this()
        /// supplies the empty credential dictionary.
        /// </summary>
        internal CredentialStoreData(RSAParameters rsaParameters) : this()
        {
            this.D = rsaParameters.D;
            this.DP = rsaParameters.DP;
            this.DQ = rsaParameters.DQ;
            this.Exponent = rsaParameters.Exponent;
            this.InverseQ = rsaParameters.InverseQ;
            this.Modulus = rsaParameters.Modulus;
            this.P = rsaParameters.P;
            this.Q = rsaParameters.Q;
        }
    }

    [DataContract()]
    public class LocalCredentialInfo
    {
        [DataMember] public string Uid { get; set; }
        [DataMember] public string Pwd { get; set; }
    }  
}
