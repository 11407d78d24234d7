/*
 * Serialized base that holds a sensor's list of samples. Initialize must run before
 * CleanPeriodInfo, because Clear needs the list that Initialize creates.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garbedor.Infra.SensorHelper
{
    [DataContract]
    public abstract class StateBase<TSample>
    {
        [DataMember]
        public List<TSample> Samples { get; set; }

        public virtual void CleanPeriodInfo()
        {
            this.Samples.Clear();
        }

        public virtual void Initialize()
        {
            this.Samples = new List<TSample>();
        }
    }
}
