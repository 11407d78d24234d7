/*
 * Keeps the agent's RSA key pair and its locally entered credentials, and saves both as one JSON
 * setting; credentials received from the server are kept in memory only. The public constructor
 * loads the key pair from settings or generates a new 2048-bit one, then saves it at once. Create
 * builds a store without saving it, and UpdateRsaKey can swap that store into an existing one.
 * Lookups check three places in order: the agent key, then local names ignoring case, then server
 * entries, whose encrypted uid and password are decrypted with the stored private key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Authentication;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent.Lib.Security.Credential
{
    public class CredentialStore
    {
        /// <summary>
        /// Save serializes this object whole, so local names, user ids and passwords are stored
        /// alongside the private key parameters.
        /// </summary>
        private CredentialStoreData _localCredentialStoreData;
        /// <summary>
        /// Keyed ignoring case. This dictionary is never saved, and every constructor starts it
        /// empty.
        /// </summary>
        private Dictionary<string, CredentialInfoDef> _credentialInfoDefsFromServer;

        private const int KeySize = 2048;

        public CredentialStore()
        {
            var rsaInfo = SettingsEngine.GetStringValue(SettingsEngine.GetSettingsFileName(), SettingsEngine.key.RsaInfo, SettingsEngine.Mode.Encrypted);

            // An empty or missing setting means no key pair has been stored yet, so a new one is
            // generated. Otherwise the stored JSON is restored, local credentials included.
            if (System.String.IsNullOrEmpty(rsaInfo))
            {
                using (var rsa = new RSACryptoServiceProvider(KeySize))
                {
                    // The private parameters are exported because FindCredentials decrypts server
                    // credentials with them.
                    var privateParameters = rsa.ExportParameters(includePrivateParameters: true);
                    _localCredentialStoreData = new CredentialStoreData(privateParameters);
                }
            }
            else
            {
                _localCredentialStoreData = Garbedor.Shared.Messaging.JsonEngine.FromJson<Security.Credential.CredentialStoreData>(rsaInfo);
            }

            // Don't restore credential infos from server, since we will need to request them again when needed. 
            _credentialInfoDefsFromServer = new Dictionary<string, CredentialInfoDef>(StringComparer.InvariantCultureIgnoreCase);

            // Save initial state that has been created.
            this.Save();
        }

        /// <summary>
        /// Unlike the public constructor, this one neither reads nor writes settings.
        /// </summary>
        private CredentialStore(RSAParameters rsaParameters)
        {
            _localCredentialStoreData = new CredentialStoreData(rsaParameters);
            _credentialInfoDefsFromServer = new Dictionary<string, CredentialInfoDef>(StringComparer.InvariantCultureIgnoreCase);
        }

        public byte[] Exponent { get { return _localCredentialStoreData.Exponent; } }
        public byte[] Modulus { get { return _localCredentialStoreData.Modulus; } }   

        /// <summary>
        /// Takes the other store's references, so both instances then share the same key data and
        /// server dictionary. Nothing is persisted until Save runs.
        /// </summary>
        public void UpdateRsaKey(CredentialStore credentialStore)
        {
            _localCredentialStoreData = credentialStore._localCredentialStoreData;          
            _credentialInfoDefsFromServer = credentialStore._credentialInfoDefsFromServer;
        }

        public void Save()
        {   
            // Take the public/private key pair and store them as a string and save the string as an encrypted setting
            SettingsEngine.SaveStringValue(
                SettingsEngine.GetSettingsFileName(),
                SettingsEngine.key.RsaInfo,
                Garbedor.Shared.Messaging.JsonEngine.ToJson(_localCredentialStoreData),
                SettingsEngine.Mode.Encrypted);
        }

        /// <summary>
        /// Makes a new key pair and leaves the stored setting untouched.
        /// </summary>
        public static CredentialStore Create()
        {
            using (var rsa = new RSACryptoServiceProvider(KeySize))
            {
                var privateParameters = rsa.ExportParameters(includePrivateParameters: true);
                return new CredentialStore(privateParameters);
            }
        }

        /// <summary>
        /// Matches the name with the dictionary's default comparer, not the case-insensitive
        /// lookups used below. It returns false when nothing was removed, and the change stays in
        /// memory until Save.
        /// </summary>
        public bool RemoveCredentialInfo(string name)
        {
            if(_localCredentialStoreData.LocalCredentialInfos.Keys.Contains(name))
            {
                _localCredentialStoreData.LocalCredentialInfos.Remove(name);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Never overwrites: if the name already exists, it returns false and keeps the old uid and
        /// password.
        /// </summary>
        public bool AddCredentialInfo(string name, string uid, string pwd)
        {
            if(!_localCredentialStoreData.LocalCredentialInfos.Keys.Contains(name))
            {
                _localCredentialStoreData.LocalCredentialInfos.Add(name, new LocalCredentialInfo() { Uid = uid, Pwd = pwd });
                return true;
            }

            return false;
        }

        public List<string> GetCredentialNames()
        {
            return _localCredentialStoreData.LocalCredentialInfos.Select(x => x.Key).ToList();
        }

        /// <summary>
        /// Follows the same order as FindCredentials but decrypts nothing. For example, 'db' is
        /// found when the local store holds 'DB'.
        /// </summary>
        public bool CredentialInfoIsPresent(string credentialInfoKey)
        {
            // Special case: this key is sent from the server by some requests, but we don't need to store it for reuse.
            if (String.Compare(credentialInfoKey, "@@AGENT", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            // Check the local store
            if (_localCredentialStoreData.LocalCredentialInfos.Keys.Any(k => String.Compare(k, credentialInfoKey, ignoreCase: true) == 0))
            {
                return true;
            }

            // Check the memory store
            if (_credentialInfoDefsFromServer.ContainsKey(credentialInfoKey))
            {
                return true;
            }

            return false; 
        }

        /// <summary>
        /// Returns one (uid, password) pair for each key, in the order requested, and a null list
        /// gives an empty result. An unknown key throws InvalidOperationException from
        /// FindCredentials, so no partial list is returned.
        /// </summary>
        public List<Tuple<string, string>> GetSetOfCredentialInfosForSensor(List<string> neededCredentialKeys)
        {
            var credentialInfos = new List<Tuple<string, string>>();
            if (neededCredentialKeys is not null)
            {
                foreach (var neededCredentialKey in neededCredentialKeys)
                {
                    FindCredentials(neededCredentialKey, out var uid, out var pwd);
                    credentialInfos.Add(new Tuple<string, string>(uid, pwd));
                }
            }

            return credentialInfos;
        } 
        
        /// <summary>
        /// Returns the live dictionary, so changes the caller makes alter this store.
        /// </summary>
        public Dictionary<string, CredentialInfoDef> GetSetOfCredentialsForMemoryStorage()
        {
            return _credentialInfoDefsFromServer;
        }

        /// <summary>
        /// The agent key yields two empty strings, a local entry is returned as stored, and a
        /// server entry is RSA-decrypted. Single throws if two local names differ only in case.
        /// </summary>
        private void FindCredentials(string neededCredentialKey, out string uid, out string pwd)
        {
            // Check the local host
            if (String.Compare(neededCredentialKey, "@@agent", StringComparison.OrdinalIgnoreCase) == 0)
            {
                uid = string.Empty;
                pwd = string.Empty;
                return;
            }

            // Check the local store
            if (_localCredentialStoreData.LocalCredentialInfos.Keys.Any(k => String.Compare(k, neededCredentialKey, ignoreCase: true) == 0))
            {
                var localInfo = _localCredentialStoreData.LocalCredentialInfos
                    .Single(p => String.Compare(p.Key, neededCredentialKey, ignoreCase: true) == 0).Value;

                uid = localInfo.Uid;
                pwd = localInfo.Pwd;
                return;
            }

            // Check the memory store
            if (_credentialInfoDefsFromServer.ContainsKey(neededCredentialKey))
            {
                var info = _credentialInfoDefsFromServer[neededCredentialKey];
                uid = Encryption.RsaDecrypt(info.EncryptedUid, _localCredentialStoreData);
                pwd = Encryption.RsaDecrypt(info.EncryptedPwd, _localCredentialStoreData);
                return;
            }

            throw new System.InvalidOperationException(
                    String.Format("Requested credential info '{0}' not available.", neededCredentialKey));
        }

        /// <summary>
        /// The dictionary ignores case, so adding 'DB' after 'db' replaces the value stored under
        /// 'db' instead of adding a second entry.
        /// </summary>
        public void AddOrUpdateServerCredentialInfo(KeyValuePair<string, CredentialInfoDef> credentialInfoDef)
        {
            if (_credentialInfoDefsFromServer.ContainsKey(credentialInfoDef.Key))
            {
                _credentialInfoDefsFromServer[credentialInfoDef.Key] = credentialInfoDef.Value;
            }
            else
            {
                _credentialInfoDefsFromServer.Add(credentialInfoDef.Key, credentialInfoDef.Value);
            }
        }

        /// <summary>
        /// Exposes only the public exponent and modulus, Base64-encoded, and the local credential
        /// names; no private parameter or password is included.
        /// </summary>
        public CredentialStoreInfo GetCredentialStoreInfo()
        {
            return new CredentialStoreInfo()
            {
                 RsaExponent = Convert.ToBase64String(Exponent),
                 RsaModulus = Convert.ToBase64String(Modulus),
                 LocalCredentialList = GetCredentialNames(),
            };
        }
    }
}
