/*
 * Base definition for Linux sensors. It holds the command timeout in seconds, limited to 0 through
 * 60, and a flag for downgrading ignorable errors, both serialized under short names.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;


namespace Garbedor.Infra.SensorHelper.Linux
{
    [DataContract]
    public abstract class LinuxDefinitionBase : DefinitionBase
    {
        [DataMember(Name = "T")]
        [Range(0, 60)]
        public abstract int Timeout { get; set; }

        [DataMember(Name = "INA")]
        public abstract bool IgnoreDataNotAvailable { get; set; }
    }
}
