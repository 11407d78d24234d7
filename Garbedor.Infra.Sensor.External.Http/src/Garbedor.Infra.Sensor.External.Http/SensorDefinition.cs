/*
 * Holds a sensor's settings: the password is kept encrypted under a key made from a fixed constant
 * plus the user name, and the checkpoint and pattern lists are kept as JSON strings in inherited
 * members. The typed list properties convert to and from those strings on every access.
 * GetMatchPatternString turns the stored patterns into one space-separated expression.
 */
namespace Garbedor.Infra.Sensor.External.Http
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using Garbedor.Infra.Shared;
    using Garbedor.Infra.SensorHelper;
    using Garbedor.Shared.Messaging;

    [Guid("c140ba5f-1e22-4eae-afd8-f4600d945551")]
    [DataContract]
    public class SensorDefinition : HeartbeatSensorExternalHttpDefinitionBase
    {
        // the user name is appended to this value to form the encryption key for the password
        const string ENCRYPTION_PASSWORD = @"ENCRYPTION_PASSWORD_PLACEHOLDER";

        #region Advanced

        /// <summary>
        /// Reading returns the stored value unchanged. Writing passes the current decrypted
        /// Password along, so the password is re-encrypted under the new user name and stays
        /// readable.
        /// </summary>
        [Location(Tab = "AdvancedTab", Section = "SettingsSection", Ordinal = 2)]
        [DataType("Username")]
        public override string UserName { get => this.UserNameEncrypted; set => SetUserNameAndPassword(value, this.Password); }

        [Location(Tab = "AdvancedTab", Section = "SettingsSection", Ordinal = 3)]
        [DataType(System.ComponentModel.DataAnnotations.DataType.Password)]
        public override string Password
        {
            get
            {
                // A blank stored value means no password, so decryption is skipped.
                if (string.IsNullOrWhiteSpace(this.PasswordEncrypted))
                    return string.Empty;
                else
                    return Encryption.DecryptString(this.PasswordEncrypted, $"{ENCRYPTION_PASSWORD}{this.UserNameEncrypted}");
            }
            // The current UserName is passed so the key matches the one the getter uses.
            set => SetUserNameAndPassword(this.UserName, value);
        }

        /// <summary>
        /// The key includes the user name, so both are written together. Callers read the old
        /// password as an argument before this overwrites UserNameEncrypted, so a user-name change
        /// decrypts with the old key and encrypts with the new one. A blank password is stored as
        /// empty rather than encrypted.
        /// </summary>
        private void SetUserNameAndPassword(string userName, string password)
        {
            this.UserNameEncrypted = userName;

            if (string.IsNullOrWhiteSpace(password))
                this.PasswordEncrypted = string.Empty;
            else
                this.PasswordEncrypted = Encryption.EncryptString(password, $"{ENCRYPTION_PASSWORD}{userName}");
        }
        #endregion

        [HideInEditor()]
        public override string[] CheckpointInfoList
        {
            get
            {
                try
                {
                    // Returns null when CheckpointInfos cannot be parsed as a string array.
                    return JsonEngine.FromJson<string[]>(CheckpointInfos);
                }
                catch (System.Runtime.Serialization.SerializationException)
                {
                    return null;
                }
            }
            set
            {
                if (value == null)
                {
                    // A null list is stored as an empty string.
                    CheckpointInfos = "";
                    return;
                }
                CheckpointInfos = value.ToJson();
            }
        }

        [HideInEditor()]
        public List<PatternMatch> PatternMatches
        {
            get
            {
                try
                {
                    return JsonEngine.FromJson<List<PatternMatch>>(this.MatchPattern);
                }
                catch (System.Runtime.Serialization.SerializationException)
                {
                    return null;
                }
            }
            set
            {
                if (value == null)
                {
                    this.MatchPattern = "";
                    return;
                }
                // Entries whose Pattern is null or blank are dropped before serializing.
                this.MatchPattern = (value.Where(x => !string.IsNullOrWhiteSpace(x.Pattern)).ToList()).ToJson();
            }
        }

        public string GetMatchPatternString()
        {
            string ret = string.Empty;
            // Each read of PatternMatches parses MatchPattern again. A null or empty list yields
            // an empty string.
            if (this.PatternMatches != null && this.PatternMatches.Count > 0)
            {
                // Example: "ok" (positive) and "fail" (negative) give "ok !fail".
                ret = (PatternMatches.Select(x => GetMatchPattern(x)).ToList()).Aggregate((x, y) => x + " " + y);
            }

            return ret;
        }

        private string GetMatchPattern(PatternMatch pm)
        {
            string matchPattern = pm.Pattern;
            if (!pm.IsPositive)
                matchPattern = "!" + matchPattern;

            return matchPattern;
        }
    }
}
