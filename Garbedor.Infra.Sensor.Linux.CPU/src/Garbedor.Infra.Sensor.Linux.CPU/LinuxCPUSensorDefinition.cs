/*
 * Holds the user settings for the Linux CPU sensor, serialized as a data contract under short
 * member names: optional warning and error levels in percent, a timeout, and a flag about
 * unavailable data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper.Linux;

namespace Garbedor.Infra.Sensor.Linux.CPU
{
    [Guid("F8FA0B7C-A285-4ADE-BC13-B215B5D5868A")]
    [DataContract]
    public class LinuxCPUSensorDefinition : LinuxDefinitionBase
    {
        /// <summary>
        /// A null level turns its check off; the sensor compares readings with it using strict
        /// greater-than.
        /// </summary>
        [DataMember(Name = "WL1")]
        [Range(0, 100)]
        public int? CPUWarningLevel { get; set; }

        [DataMember(Name = "EL1")]
        [Range(0, 100)]
        public int? CPUErrorLevel { get; set; }

        /// <summary>
        /// The declared range is 0 to 60, and the constructor sets 30.
        /// </summary>
        [DataMember(Name = "T")]
        [Range(0, 60)]
        public sealed override int Timeout { get; set; }

        [DataMember(Name = "INA")]
        public sealed override bool IgnoreDataNotAvailable { get; set; }

        /// <summary>
        /// Both levels start as null, so a new definition raises no threshold status until levels
        /// are set.
        /// </summary>
        public LinuxCPUSensorDefinition()
        {
            Timeout = 30;
            CPUWarningLevel = null;
            CPUErrorLevel = null;
            IgnoreDataNotAvailable = false;
        }

        /// <summary>
        /// Examples
        /// </summary>
        public static Dictionary<string, Tuple<string, string, object>> Examples
        {
            get
            {
                // Each read builds a new dictionary of three sample configurations keyed by a
                // label. Each holds an address, the OS name and a definition with warning 90 and
                // error 95.
                return new Dictionary<string, Tuple<string, string, object>>()
                {
                    { "Example 1 / 10.180.1.30", new Tuple<string, string , object>("10.180.1.30", "Linux", new LinuxCPUSensorDefinition()
                    {
                        Timeout = 30,
                        CPUWarningLevel = 90,
                        CPUErrorLevel = 95,
                        IgnoreDataNotAvailable = false
                    })},
                    { "Firewall Kantoor / 10.180.1.1", new Tuple<string, string, object>("10.180.1.1", "Linux", new LinuxCPUSensorDefinition()
                    {
                        Timeout = 30,
                        CPUWarningLevel = 90,
                        CPUErrorLevel = 95,
                        IgnoreDataNotAvailable = false
                    })},
                    { "RaspberryPI / 10.180.1.227", new Tuple<string, string, object>("10.180.1.227", "Linux", new LinuxCPUSensorDefinition()
                    {
                        Timeout = 30,
                        CPUWarningLevel = 90,
                        CPUErrorLevel = 95,
                        IgnoreDataNotAvailable = false
                    })}
                };
            }
        }
    }
}
