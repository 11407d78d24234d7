/*
 * Data contracts that carry per-sensor overview and detail data in serialized form. Only
 * properties marked DataMember are written, so constants such as TYPE_ID never appear in the
 * output. None of these classes computes anything: every average, percentage or count is whatever
 * the code filling them assigns.
 */
using Garbedor.Infra.Shared;
using System.Runtime.Serialization;

namespace Garbedor.Infra.SensorHelper
{
  /// <summary>
  /// Connection-check summary: the last measured connect time alongside average, maximum and
  /// minimum, plus a retry count and the resolved address.
  /// </summary>
  [DataContract]
  public class ConnectOverviewData
  {
    [DataMember]
    public string IPAddressResolved { get; set; }
    [DataMember]
    public string LastTime { get; set; }
    [DataMember]
    public int ConnectTimeLastValue { get; set; }
    [DataMember]
    public bool HasResultValues { get; set; }
    [DataMember]
    public int ConnectTimeAvg { get; set; }
    [DataMember]
    public int ConnectTimeMax { get; set; }
    [DataMember]
    public int ConnectTimeMin { get; set; }
    [DataMember]
    public int RetryCount { get; set; }
  }

  /// <summary>
  /// Pairs a short result code with an int error code and a message; the narrower type limits
  /// ResultCode to the Int16 range, -32768 to 32767.
  /// </summary>
  [DataContract]
  public class ErrorInfoData
  {
    public const string TYPE_ID = "ErrorInfo";

    [DataMember]
    public short ResultCode { get; set; }
    [DataMember]
    public int ErrorCode { get; set; }
    [DataMember]
    public string ErrorMessage { get; set; }
  }

  /// <summary>
  /// Wraps file text as a single string member.
  /// </summary>
  [DataContract]
  public class FileContentData
  {
    [DataMember]
    public string FileContent { get; set; }
  }

  /// <summary>
  /// Inherits every ValuesOverviewData member, so its serialized form holds the value statistics as
  /// well as file count, name, size and last write time.
  /// </summary>
  [DataContract]
  public class FileWatcherOverviewData : ValuesOverviewData
  {
    [DataMember]
    public int FileCount { get; set; }

    [DataMember]
    public string FoundFilename { get; set; }

    /// <summary>
    /// Size is long, so files beyond the Int32 range of about 2 GB still fit.
    /// </summary>
    [DataMember]
    public long FileSize { get; set; }

    [DataMember]
    public string FileLastWriteTimeUtc { get; set; }
  }

  /// <summary>
  /// Response headers and HTML body, each held as one string.
  /// </summary>
  [DataContract]
  public class HtmlInfoData
  {
    [DataMember]
    public string Headers { get; set; }
    [DataMember]
    public string Html { get; set; }
  }

  /// <summary>
  /// HTTP check summary whose timing fields are plain int, while HttpRequestResult keeps them as
  /// int?, so a null there must be turned into a number before it lands here.
  /// </summary>
  [DataContract]
  public class HTTPOverviewData
  {
    [DataMember]
    public string Url { get; set; }
    [DataMember]
    public string LastTimestamp { get; set; }
    [DataMember]
    public int LastTotalTime { get; set; }
    [DataMember]
    public int LastDownloadTime { get; set; }
    [DataMember]
    public int LastConnectionTime { get; set; }
    [DataMember]
    public int LastResolveTime { get; set; }
    [DataMember]
    public int LastTotalBytes { get; set; }
    /// <summary>
    /// Holds the numeric status, for example 404, rather than the HttpStatusCode enum.
    /// </summary>
    [DataMember]
    public int HttpStatusCode { get; set; }
    [DataMember]
    public int ResponseContentLength { get; set; }
    [DataMember]
    public string ResultMessage { get; set; }
    [DataMember]
    public bool HasResultValues { get; set; }
    [DataMember]
    public int TotalTimeAvg { get; set; }
    [DataMember]
    public int DownloadTimeAvg { get; set; }
    [DataMember]
    public int ConnectionTimeAvg { get; set; }
    [DataMember]
    public int ResolveTimeAvg { get; set; }
    [DataMember]
    public int TotalBytesAvg { get; set; }
  }

  [DataContract]
  public class ImageTextData
  {
    [DataMember]
    public string Title { get; set; }
    [DataMember]
    public string Text { get; set; }
    [DataMember]
    public string BinaryId { get; set; }
  }

  /// <summary>
  /// CPU summary whose readings are float? so an absent reading can be sent as null rather than 0;
  /// Count stays a plain int.
  /// </summary>
  [DataContract]
  public class LinuxCPUOverviewData
  {
    public const string TYPE_ID = "LinuxCPUOverview";

    [DataMember]
    public string IPAddressResolved { get; set; }
    [DataMember]
    public string LastTime { get; set; }
    [DataMember]
    public float? CPULastValue { get; set; }
    [DataMember]
    public float? CPUAverage { get; set; }
    [DataMember]
    public float? CPUMin { get; set; }
    [DataMember]
    public float? CPUMax { get; set; }
    [DataMember]
    public int Count { get; set; }
  }

  /// <summary>
  /// Disk summary for one file system; sizes are long? and the free share is a float? percentage.
  /// </summary>
  [DataContract]
  public class LinuxDiskSpaceOverviewData
  {
    [DataMember]
    public string IPAddressResolved { get; set; }
    [DataMember]
    public string FileSystem { get; set; }
    [DataMember]
    public string LastTime { get; set; }
    [DataMember]
    public long? TotalDiskSpace { get; set; }
    [DataMember]
    public long? FreeDiskSpace { get; set; }
    [DataMember]
    public float? FreeDiskSpacePercent { get; set; }
  }

  /// <summary>
  /// Memory summary pairing absolute long? amounts with float? percentages; nothing here ties the
  /// percentages to the amounts.
  /// </summary>
  [DataContract]
  public class LinuxMemoryOverviewData
  {
    [DataMember]
    public string IPAddressResolved { get; set; }
    [DataMember]
    public string LastTime { get; set; }
    [DataMember]
    public long? TotalMemory { get; set; }
    [DataMember]
    public long? FreeMemory { get; set; }
    [DataMember]
    public long? UsedMemory { get; set; }
    [DataMember]
    public long? CacheMemory { get; set; }
    [DataMember]
    public float? MemoryFreePercent { get; set; }
    [DataMember]
    public float? MemoryUsedPercent { get; set; }
    [DataMember]
    public float? MemoryCachePercent { get; set; }
  }

  /// <summary>
  /// Network summary with cumulative byte and packet totals and per-second rates; byte rates are
  /// float kilobytes, packet rates whole numbers.
  /// </summary>
  [DataContract]
  public class LinuxNetworkOverviewData
  {
    [DataMember]
    public string IPAddressResolved { get; set; }
    [DataMember]
    public string LastTime { get; set; }
    [DataMember]
    public long? TotalBytesReceived { get; set; }
    [DataMember]
    public long? TotalBytesSent { get; set; }
    [DataMember]
    public long? TotalPacketsReceived { get; set; }
    [DataMember]
    public long? TotalPacketsSent { get; set; }
    [DataMember]
    public float? KBytesTotalPerSecond { get; set; }
    [DataMember]
    public float? KBytesReceivedPerSecond { get; set; }
    [DataMember]
    public float? KBytesSentPerSecond { get; set; }
    [DataMember]
    public long? PacketsTotalPerSecond { get; set; }
    [DataMember]
    public long? PacketsReceivedPerSecond { get; set; }
    [DataMember]
    public long? PacketsSentPerSecond { get; set; }
  }

  /// <summary>
  /// Ping summary in which PacketsLost and PacketLossPercentage are stored, not derived, so 10 sent
  /// and 9 received only show 1 and 10 if the filler sets them.
  /// </summary>
  [DataContract]
  public class PingOverviewData
  {
    [DataMember]
    public string IPAddressResolved { get; set; }
    [DataMember]
    public int RoundtripAvg { get; set; }
    [DataMember]
    public int RoundtripMax { get; set; }
    [DataMember]
    public int RoundtripMin { get; set; }
    [DataMember]
    public int PacketsSent { get; set; }
    [DataMember]
    public int PacketsReceived { get; set; }
    [DataMember]
    public int PacketsLost { get; set; }
    [DataMember]
    public int PacketLossPercentage { get; set; }
    [DataMember]
    public string LastTime { get; set; }
  }

  /// <summary>
  /// Generic value-sensor summary whose statistics are preformatted strings; Format,
  /// UnitAdjustmentFactor, UnitOfMeasurement, RateUnit and UseSpace match the display parameters
  /// taken by LanguageTagHelper.CreateSensorValueTag.
  /// </summary>
  [DataContract]
  public class ValuesOverviewData
  {
    [DataMember]
    public DataFeedDefType Type { get; set; }

    [DataMember]
    public string LastValue { get; set; }

    [DataMember]
    public string LastTime { get; set; }

    [DataMember]
    public bool HasResultValues { get; set; }

    [DataMember]
    public int Count { get; set; }

    [DataMember]
    public string Average { get; set; }

    [DataMember]
    public string Max { get; set; }

    [DataMember]
    public string Min { get; set; }

    [DataMember]
    public string Format { get; set; }
    [DataMember]
    public int UnitAdjustmentFactor { get; set; }
    [DataMember]
    public string UnitOfMeasurement { get; set; }
    [DataMember]
    public RateUnitEnum RateUnit { get; set; }
    [DataMember]
    public bool UseSpace { get; set; }
  }
}
