using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Connect
{
    /// <summary>
    /// Specifies a sample for Connect-sensors.
    /// </summary>
    [DataContract]
    public class Sample : SampleBase
    {
        /// <summary>
        /// Serialized under the property name, so renaming it changes the contract.
        /// </summary>
        [DataMember]
        public int ConnectionTime
        {
            get;
            set;
        }
    }
}
