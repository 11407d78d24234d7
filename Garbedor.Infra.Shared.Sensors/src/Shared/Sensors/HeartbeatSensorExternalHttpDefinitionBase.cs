/*
 * Describes one external HTTP heartbeat check as a DataContract: target URL and method, user
 * agent, body pattern, expected status, checkpoints, timeouts, and warning and error levels for
 * total time and total bytes. Only members marked DataMember are serialized, each under a short
 * key, so changing a key stops stored definitions from binding to that member. Location attributes
 * place fields on editor tabs and sections by ordinal, and HideInEditor keeps a member off the
 * form.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace Garbedor.Infra.Shared
{
    [DataContract]
    public abstract class HeartbeatSensorExternalHttpDefinitionBase
    {
        /// <summary>
        /// UserName and Password carry no DataMember, so the serializer skips them; only the
        /// Encrypted properties below are written, under Usr and Pwd.
        /// </summary>
        [Location(Tab = "AdvancedTab", Section = "SettingsSection", Ordinal = 2)]
        public abstract string UserName { get; set; }

        [Location(Tab = "AdvancedTab", Section = "SettingsSection", Ordinal = 3)]
        public abstract string Password { get; set; }

        /// <summary>
        /// Hidden and unserialized, like the credentials; the serialized checkpoint data is the
        /// CheckpointInfos string under CIL.
        /// </summary>
        [HideInEditor]
        public abstract string[] CheckpointInfoList { get; set; }

        [HideInEditor]
        [DataMember(Name = "Usr")]
        public string UserNameEncrypted { get; set; }

        [HideInEditor]
        [DataMember(Name = "Pwd")]
        public string PasswordEncrypted { get; set; }

        /// <summary>
        /// Validation rejects a null or empty URL and any URL longer than 2000 characters.
        /// </summary>
        [Required]
        [StringLength(2000)]
        [DataMember(Name = "U")]
        [DataTypeUrl]
        public string Url { get; set; }

        [DataMember(Name = "ME")]
        public HttpSensorMethod Method { get; set; }

        [DataMember(Name = "UA")]
        [Location(Tab = "AdvancedTab", Section = "SettingsSection", Ordinal = 1)]
        [DataType("StringLengthLong")]
        public string UserAgent { get; set; }

        [DataMember(Name = "MP")]
        [DataType("PatternMatchList")]
        public string MatchPattern { get; set; }

        /// <summary>
        /// Every level is nullable, so a definition can leave any of them unset.
        /// </summary>
        [DataMember(Name = "TWL")]
        [Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 1)]
        public int? TotalTimeValueTooHighWarningLevel { get; set; }

        [DataMember(Name = "TEL")]
        [Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 2)]
        public int? TotalTimeValueTooHighErrorLevel { get; set; }

        [DataMember(Name = "BWL1")]
        [Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 3)]
        public int? TotalBytesValueTooLowWarningLevel { get; set; }

        [DataMember(Name = "BEL1")]
        [Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 4)]
        public int? TotalBytesValueTooLowErrorLevel { get; set; }

        [DataMember(Name = "BWL2")]
        [Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 5)]
        public int? TotalBytesValueTooHighWarningLevel { get; set; }

        [DataMember(Name = "BEL2")]
        [Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 6)]
        public int? TotalBytesValueTooHighErrorLevel { get; set; }

        /// <summary>
        /// Serialized but hidden, so it cannot be edited on the form.
        /// </summary>
        [DataMember(Name = "ESC")]
        [HideInEditor]
        public HttpStatusCode ExpectedHttpStatusCode { get; set; }

        [DataMember(Name = "CIL")]
        [DataType("CheckpointList")]
        public string CheckpointInfos { get; set; }

        [DataMember(Name = "TO")]
        [Location(Tab = "AdvancedTab", Section = "SettingsSection", Ordinal = 4)]
        public Nullable<int> Timeout { get; set; }


        [DataMember(Name = "TOTCP")]
        [Location(Tab = "AdvancedTab", Section = "SettingsSection", Ordinal = 5)]
        public Nullable<int> TcpConnectTimeout { get; set; }
    }
}
