/*
 * Defines SensorResult, the period outcome that the server reads for feeds, log records and
 * blocks. Members serialize under short DataMember names, so changing those strings changes the
 * stored format. Each measurement appears twice: as an int average and as a nullable int last
 * value, whose null the server turns into 0.
 */
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;
using System.Runtime.Serialization;
using System.Net;

namespace Garbedor.Infra.Sensor.HTTP
{
  [DataContract]
  public class SensorResult : SensorResultBase<StoragePeriodResult>
  {
    [DataMember(Name = "HSC")]
    public HttpStatusCode HttpStatusCode { get; set; }
    [DataMember(Name = "HSM")]
    public string ResultMessage { get; set; }

    [DataMember(Name = "TT")]
    public int TotalTimeAvg { get; set; }
    [DataMember(Name = "DT")]
    public int DownloadTimeAvg { get; set; }
    [DataMember(Name = "CT")]
    public int ConnectionTimeAvg { get; set; }
    [DataMember(Name = "RT")]
    public int ResolveTimeAvg { get; set; }
    [DataMember(Name = "TB")]
    public int TotalBytesAvg { get; set; }

    /// <summary>
    /// The Last values are nullable, unlike the averages above.
    /// </summary>
    [DataMember(Name = "LTT")]
    public int? LastTotalTime { get; set; }
    [DataMember(Name = "LDT")]
    public int? LastDownloadTime { get; set; }
    [DataMember(Name = "LCT")]
    public int? LastConnectionTime { get; set; }
    [DataMember(Name = "LRT")]
    public int? LastResolveTime { get; set; }
    [DataMember(Name = "LTB")]
    public int? LastTotalBytes { get; set; }

    /// <summary>
    /// LastTimestamp is not a data member itself; it is stored through this string, using
    /// NullableDateTime's ToString and Parse.
    /// </summary>
    [DataMember(Name = "LT")]
    public string _LastTimestamp
    {
      get
      {
        return LastTimestamp.ToString();
      }
      set
      {
        LastTimestamp = NullableDateTime.Parse(value);
      }
    }

    public NullableDateTime LastTimestamp { get; set; }


    [Blob]
    [DataMember(Name = "RH")]
    public string ResponseHeaders { get; set; }
    [Blob]
    [DataMember(Name = "RB")]
    public string ResponseBody { get; set; }
    [DataMember(Name = "RL")]
    public int ResponseContentLength { get; set; }
  }
}
