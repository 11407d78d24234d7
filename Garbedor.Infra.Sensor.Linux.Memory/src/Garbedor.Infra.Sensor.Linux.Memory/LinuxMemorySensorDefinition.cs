/*
 * Holds the serializable settings for the memory sensor: optional free-memory and used-memory
 * thresholds as percentages, the command timeout and the data-not-available flag, with defaults
 * set in the constructor and sample configurations exposed through Examples.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using Garbedor.Infra.SensorHelper.Linux;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
    [DataContract()]
    [Guid("C143A481-E739-4908-AACD-6358E9CAD640")]
    public class LinuxMemorySensorDefinition : LinuxDefinitionBase
    {
        /// <summary>
        /// The short DataMember names are the serialized keys, so changing them changes the
        /// serialized form. Free-memory levels trigger when the free percentage is below the value,
        /// and null turns the check off.
        /// </summary>
        [DataMember(Name = "WL1")]
        [Range(0, 100)]
        public int? WarningLevel { get; set; }
        [DataMember(Name = "EL1")]
        [Range(0, 100)]
        public int? ErrorLevel { get; set; }
        /// <summary>
        /// Used-memory levels trigger when the used percentage exceeds the value, and null turns
        /// the check off.
        /// </summary>
        [DataMember(Name = "UMWL")]
        [Range(0, 100)]
        public int? UsedMemoryWarningLevel { get; set; }
        [DataMember(Name = "UMEL")]
        [Range(0, 100)]
        public int? UsedMemoryErrorLevel { get; set; }

        /// <summary>
        /// Range limits the timeout to 0 through 60; the constructor default is 30.
        /// </summary>
        [DataMember(Name = "T")]
        [Range(0, 60)]
        public override sealed int Timeout { get; set; }
        [DataMember(Name = "INA")]
        public override sealed bool IgnoreDataNotAvailable { get; set; }

        /// <summary>
        /// All thresholds start null, so a new definition raises no limit status until levels are
        /// set.
        /// </summary>
        public LinuxMemorySensorDefinition()
        {
            this.Timeout = 30;
            this.WarningLevel = (int?)null;
            this.ErrorLevel = (int?)null;
            this.UsedMemoryWarningLevel = (int?)null;
            this.UsedMemoryErrorLevel = (int?)null;
            this.IgnoreDataNotAvailable = false;
        }

        /// <summary>
        /// Each call builds a new dictionary keyed by a display label; each tuple holds a host
        /// address, an operating system name and a definition, and none of the examples sets the
        /// used-memory levels.
        /// </summary>
        public static Dictionary<string, System.Tuple<string, string, object>> Examples
        {
            get
            {
                return new Dictionary<string, System.Tuple<string, string, object>>
                                   {
                                       {"Server 1 / 10.180.1.30", new System.Tuple<string, string, object>("10.180.1.30", "Linux", new LinuxMemorySensorDefinition(){Timeout = 30, WarningLevel = 10, ErrorLevel = 5, IgnoreDataNotAvailable = false})},
                                       {"Server 2 / 10.180.1.30", new System.Tuple<string, string, object>("10.180.1.30", "Linux", new LinuxMemorySensorDefinition(){Timeout = 30, WarningLevel = 5, ErrorLevel = 1, IgnoreDataNotAvailable = true})},
                                       {"Firewall Kantoor / 10.180.1.1", new System.Tuple<string, string, object>("10.180.1.1", "Linux", new LinuxMemorySensorDefinition(){Timeout = 30, WarningLevel = 10, ErrorLevel = 5, IgnoreDataNotAvailable = false})},
                                       {"RaspberryPI / 10.180.1.227", new System.Tuple<string, string, object>("10.180.1.227", "Linux", new LinuxMemorySensorDefinition(){Timeout = 30, WarningLevel = 10, ErrorLevel = 5, IgnoreDataNotAvailable = false})}
                                   };
            }
        }
    }
}
