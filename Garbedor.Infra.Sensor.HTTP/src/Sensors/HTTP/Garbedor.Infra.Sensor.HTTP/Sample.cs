/*
 * Defines Sample, one HTTP measurement with nullable timing and byte values, serialized as a data
 * contract.
 */
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.HTTP
{
  [DataContract]
  public class Sample : SampleBase
  {
      [DataMember]
      public int? TotalTime { get; set; }
      [DataMember]
      public int? DownloadTime { get; set; }
      [DataMember]
      public int? ConnectionTime { get; set; }
      [DataMember]
      public int? ResolveTime { get; set; }
      [DataMember]
      public int? TotalBytes { get; set; }

      /// <summary>
      /// TimestampUtc is stored as a string under the name TimestampUtc through this wrapper, which
      /// converts with NullableDateTime's ToString and Parse.
      /// </summary>
      [DataMember(Name="TimestampUtc")]
      public string _TimsestampUtc
      {
        get
        {
          return TimestampUtc.ToString();
        }
        set
        {
          TimestampUtc = NullableDateTime.Parse(value);
        }
      }
      public NullableDateTime TimestampUtc { get; set; }
  }
}
