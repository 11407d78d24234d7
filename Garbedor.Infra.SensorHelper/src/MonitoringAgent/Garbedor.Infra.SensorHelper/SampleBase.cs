/*
 * Base for sensor samples, stamping each with its storage period number.
 */
using System.Runtime.Serialization;

namespace Garbedor.Infra.SensorHelper
{
  [DataContract]
  public abstract class SampleBase
  {
    [DataMember]
    public int StoragePeriodNumber { get; set; }
  }
}
