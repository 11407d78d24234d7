/*
 * Serves a Linux network sensor's data to the shared sensor framework by turning stored results
 * and live snapshots into data feed values, log records and log blocks. Each data feed getter
 * switches on the same six DataFeed ids, returning kilobyte rates as floats and packet rates as
 * longs, and GetDataFeedDefinitions declares those ids with matching types and formats. The log
 * record methods wrap the nullable kilobyte rates through ComputeSensorValue and pass them with
 * the result code to ComputeLogRecord, which picks a log category and a tagged message. The log
 * block methods build JSON for an optional error block and an overview block, and binary requests
 * always throw.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using LogMessageCategory = Garbedor.Infra.SensorHelper.DeviceLogType;

namespace Garbedor.Infra.Sensor.Linux.Network
{

/// <summary>
/// Binds the definition, snapshot, result and storage period result types of this sensor to
/// SensorServerBase; the overrides below receive those types.
/// </summary>
public class LinuxNetworkSensorServer : SensorServerBase<LinuxNetworkSensorDefinition, SensorSnapshot, SensorResult, StoragePeriodResult>
{
    /// <summary>
    /// Always reports one credential set; the getter has no other logic.
    /// </summary>
    public int NumberOfCredentialSets
	{
		get { return 1; }

	}

    /// <summary>
    /// Maps a data feed id to the matching value of a device-period result: byte feeds read the
    /// nullable kilobyte properties as Float, packet feeds the nullable packet properties as Long.
    /// Any id outside the six DataFeed members throws ArgumentException with the id in its message,
    /// so a feed added to GetDataFeedDefinitions needs a case here and in the three sibling
    /// switches.
    /// </summary>
    protected override SensorValue GetDataFeedValueForDevicePeriod(LinuxNetworkSensorDefinition definition, short dataFeedId, SensorResult result)
    {
        // Casting the short to DataFeed does not check it; only the default case catches an
        // unknown id.
        switch ((DataFeed)dataFeedId)
        {
            // Byte feeds carry kilobyte values, which fits the kByte unit declared for them in
            // GetDataFeedDefinitions.
            case DataFeed.BytesTotalPerSecond: return SensorValueFactory.Float.FromValue(result.KBytesTotalPerSecond);
            case DataFeed.BytesReceivedPerSecond: return SensorValueFactory.Float.FromValue(result.KBytesReceivedPerSecond);
            case DataFeed.BytesSentPerSecond: return SensorValueFactory.Float.FromValue(result.KBytesSentPerSecond);
            case DataFeed.PacketsTotalPerSecond: return SensorValueFactory.Long.FromValue(result.PacketsTotalPerSecond);
            case DataFeed.PacketsReceivedPerSecond: return SensorValueFactory.Long.FromValue(result.PacketsReceivedPerSecond);
            case DataFeed.PacketsSentPerSecond: return SensorValueFactory.Long.FromValue(result.PacketsSentPerSecond);
            default: throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
        }
    }

    /// <summary>
    /// Same mapping as the device-period switch, read from a StoragePeriodResult, which must expose
    /// the same six rate properties.
    /// </summary>
    protected override SensorValue GetDataFeedValueForStoragePeriod(LinuxNetworkSensorDefinition definition, short dataFeedId, StoragePeriodResult result)
    {
        switch ((DataFeed)dataFeedId)
        {
            case DataFeed.BytesTotalPerSecond: return SensorValueFactory.Float.FromValue(result.KBytesTotalPerSecond);
            case DataFeed.BytesReceivedPerSecond: return SensorValueFactory.Float.FromValue(result.KBytesReceivedPerSecond);
            case DataFeed.BytesSentPerSecond: return SensorValueFactory.Float.FromValue(result.KBytesSentPerSecond);
            case DataFeed.PacketsTotalPerSecond: return SensorValueFactory.Long.FromValue(result.PacketsTotalPerSecond);
            case DataFeed.PacketsReceivedPerSecond: return SensorValueFactory.Long.FromValue(result.PacketsReceivedPerSecond);
            case DataFeed.PacketsSentPerSecond: return SensorValueFactory.Long.FromValue(result.PacketsSentPerSecond);
            default: throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
        }
    }

    /// <summary>
    /// Pairs each value with result.LastTime as its timestamp; periodEndTimeUtc is not read, so the
    /// timestamp is whatever time the result itself carried.
    /// </summary>
    protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(LinuxNetworkSensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
    {
        switch ((DataFeed)dataFeedId)
        {
            case DataFeed.BytesTotalPerSecond: return SensorValueWithTimestamp.Float(result.LastTime, result.KBytesTotalPerSecond);
            case DataFeed.BytesReceivedPerSecond: return SensorValueWithTimestamp.Float(result.LastTime, result.KBytesReceivedPerSecond);
            case DataFeed.BytesSentPerSecond: return SensorValueWithTimestamp.Float(result.LastTime, result.KBytesSentPerSecond);
            case DataFeed.PacketsTotalPerSecond: return SensorValueWithTimestamp.Long(result.LastTime, result.PacketsTotalPerSecond);
            case DataFeed.PacketsReceivedPerSecond: return SensorValueWithTimestamp.Long(result.LastTime, result.PacketsReceivedPerSecond);
            case DataFeed.PacketsSentPerSecond: return SensorValueWithTimestamp.Long(result.LastTime, result.PacketsSentPerSecond);
            default: throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
        }
    }

    /// <summary>
    /// Reads live snapshot values with the same id-to-property mapping and the same
    /// ArgumentException for unknown ids.
    /// </summary>
    protected override SensorValue GetDataFeedValueForSnapshot(LinuxNetworkSensorDefinition definition, short dataFeedId, SensorSnapshot snapshot)
    {
        switch ((DataFeed)dataFeedId)
        {
            case DataFeed.BytesTotalPerSecond: return SensorValueFactory.Float.FromValue(snapshot.KBytesTotalPerSecond);
            case DataFeed.BytesReceivedPerSecond: return SensorValueFactory.Float.FromValue(snapshot.KBytesReceivedPerSecond);
            case DataFeed.BytesSentPerSecond: return SensorValueFactory.Float.FromValue(snapshot.KBytesSentPerSecond);
            case DataFeed.PacketsTotalPerSecond: return SensorValueFactory.Long.FromValue(snapshot.PacketsTotalPerSecond);
            case DataFeed.PacketsReceivedPerSecond: return SensorValueFactory.Long.FromValue(snapshot.PacketsReceivedPerSecond);
            case DataFeed.PacketsSentPerSecond: return SensorValueFactory.Long.FromValue(snapshot.PacketsSentPerSecond);
            default: throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
        }
    }

    /// <summary>
    /// Declares exactly the six feeds that every switch above handles. Byte feeds are Float in
    /// kByte with two decimals in their format; packet feeds are Long in Packets with none. Byte
    /// and packet feeds share display names, so type and unit are what tell each pair apart.
    /// </summary>
    protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(LinuxNetworkSensorDefinition definition)
    {
        return new List<DataFeedDef>()
        {
            new DataFeedDef()
            {
                // Ids are cast from the DataFeed enum so they stay in step with the switch cases.
                DataFeedId = (short)DataFeed.BytesTotalPerSecond,
                Description = "Total KBytes per second",
                DisplayName = "Total network",
                Type = DataFeedDefType.Float,
                UnitOfMeasurement = "kByte",
                Format = "#,##0.00",
                RateUnit = RateUnitEnum.second,
                UnitAdjustmentFactor = 0,
                UseSpace = false
            },
            new DataFeedDef()
            {
                DataFeedId = (short)DataFeed.BytesReceivedPerSecond,
                Description = "KBytes received per second",
                DisplayName = "Network received",
                Type = DataFeedDefType.Float,
                UnitOfMeasurement = "kByte",
                Format = "#,##0.00",
                RateUnit = RateUnitEnum.second,
                UnitAdjustmentFactor = 0,
                UseSpace = false
            },
            new DataFeedDef()
            {
                DataFeedId = (short)DataFeed.BytesSentPerSecond,
                Description = "KBytes Sent Per Second",
                DisplayName = "Network sent",
                Type = DataFeedDefType.Float,
                UnitOfMeasurement = "kByte",
                Format = "#,##0.00",
                RateUnit = RateUnitEnum.second,
                UnitAdjustmentFactor = 0,
                UseSpace = false
            },
            new DataFeedDef()
            {
                DataFeedId = (short)DataFeed.PacketsTotalPerSecond,
                Description = "Total Packets Per Second",
                DisplayName = "Total network",
                Type = DataFeedDefType.Long,
                UnitOfMeasurement = "Packets",
                Format = "#,##0",
                RateUnit = RateUnitEnum.second,
                UnitAdjustmentFactor = 0,
                UseSpace = false
            },
            new DataFeedDef()
            {
                DataFeedId = (short)DataFeed.PacketsReceivedPerSecond,
                Description = "Packets Received Per Second",
                DisplayName = "Network received",
                Type = DataFeedDefType.Long,
                UnitOfMeasurement = "Packets",
                Format = "#,##0",
                RateUnit = RateUnitEnum.second,
                UnitAdjustmentFactor = 0,
                UseSpace = false
            },
            new DataFeedDef()
            {
                DataFeedId = (short)DataFeed.PacketsSentPerSecond,
                Description = "Packets Sent Per Second",
                DisplayName = "Network sent",
                Type = DataFeedDefType.Long,
                UnitOfMeasurement = "Packets",
                Format = "#,##0",
                RateUnit = RateUnitEnum.second,
                UnitAdjustmentFactor = 0,
                UseSpace = false
            }
        };
    }

    /// <summary>
    /// Returns at most one JSON log record for a result: an empty list when result is null or when
    /// ComputeLogRecord builds nothing. Only the three kilobyte rates reach the record; packet
    /// rates are not logged. periodEndTimeUtc becomes the record timestamp.
    /// </summary>
    public IEnumerable<string> GetLogRecordsForResult(LinuxNetworkSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
    {
        if (result == null)
        {
            return new List<string>();
        }

        // Missing rates become SensorValueFactory.Null, which ComputeLogRecord detects through
        // HasValue.
        var logRecord = ComputeLogRecord(definition,
            deviceAddress,
            ComputeSensorValue(result.KBytesTotalPerSecond),
            ComputeSensorValue(result.KBytesReceivedPerSecond),
            ComputeSensorValue(result.KBytesSentPerSecond),
            result.ResultCode,
            result.ErrorCode,
            result.ErrorMessage,
            periodEndTimeUtc);

        // A null record means no message could be built, for example an OK code with no total
        // rate.
        if (logRecord != null)
            return new List<string>() { logRecord.ToJson() };
        else
            return new List<string>();
    }

    /// <summary>
    /// Snapshot counterpart of GetLogRecordsForResult; status is not read and timestampUtc stamps
    /// the record.
    /// </summary>
    public IEnumerable<string> GetLogRecordsForSnapshot(LinuxNetworkSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
    {
        if (snapshot == null)
            return new List<string>();

        var logRecord = ComputeLogRecord(definition,
            deviceAddress,
            ComputeSensorValue(snapshot.KBytesTotalPerSecond),
            ComputeSensorValue(snapshot.KBytesReceivedPerSecond),
            ComputeSensorValue(snapshot.KBytesSentPerSecond),
            snapshot.ResultCode,
            snapshot.ErrorCode,
            snapshot.ErrorMessage,
            timestampUtc);

        if (logRecord != null)
            return new List<string>() { logRecord.ToJson() };
        else
            return new List<string>();
    }

    /// <summary>
    /// Builds one log record from a result code. The rate-based codes (OK and both load levels)
    /// need a total rate: if bytesTotalPerSecond has no value the case breaks with message still
    /// null and the method returns null. Every other case always sets a message. A null definition
    /// returns null before the switch, which matters because the load cases read its thresholds and
    /// the interface case its NetworkInterface.
    /// </summary>
    private LogRecord ComputeLogRecord(LinuxNetworkSensorDefinition definition, string deviceAddress, SensorValue bytesTotalPerSecond, SensorValue bytesReceivedPerSecond, SensorValue bytesSentPerSecond, short resultCode, int errorCode, string errorMessage, DateTime timestampUtc)
    {
        if (definition == null)
            return null;

        // Starting value only; every case that builds a message sets its own category, and when no
        // message is built the record is dropped.
        short deviceLogTypeId = (short)LogMessageCategory.UnhandledError;
        string message = null;

        // Messages are tag lists in parentheses: a leading key, then comma-separated tags built by
        // LanguageTagHelper.
        switch ((ResultCode)resultCode)
        {
            // The OK message carries two rate tags, built from the received and sent values, each
            // formatted with two decimals in kByte per second.
            case ResultCode.OK:
                {
                    if (!bytesTotalPerSecond.HasValue)
                        break;
                    deviceLogTypeId = (short)LogMessageCategory.Ok;
                    var bytesTotalPerSecondTag = LanguageTagHelper.CreateSensorValueTag(bytesReceivedPerSecond, "#,##0.00", "kByte", RateUnitEnum.second, 0, true);
                    var receivedBytesTotalPerSecondTag = LanguageTagHelper.CreateSensorValueTag(bytesSentPerSecond, "#,##0.00", "kByte", RateUnitEnum.second, 0, true);
                    message = "(LogOK" + "," + bytesTotalPerSecondTag + "," + receivedBytesTotalPerSecondTag + ")";
                    break;
                }
            // Warning message order is total rate, then the configured WarningLevel as a
            // whole-number threshold (format "0"), then received and sent rates; for example a
            // total of 950.5 with WarningLevel 800 yields tags in the order 950.5, 800, received,
            // sent.
            case ResultCode.NetworkLoadTooHighWarning:
                {
                    if (!bytesTotalPerSecond.HasValue)
                        break;
                    deviceLogTypeId = (short)LogMessageCategory.Warning;
                    var bytesTotalPerSecondTag = LanguageTagHelper.CreateSensorValueTag(bytesTotalPerSecond, "#,##0.00", "kByte", RateUnitEnum.second, 0, true);
                    var bytesReceivedTotalPerSecondTag = LanguageTagHelper.CreateSensorValueTag(bytesReceivedPerSecond, "#,##0.00", "kByte", RateUnitEnum.second, 0, true);
                    var bytesSentTotalPerSecondTag = LanguageTagHelper.CreateSensorValueTag(bytesSentPerSecond, "#,##0.00", "kByte", RateUnitEnum.second, 0, true);
                    var perSecondTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Long.FromValue(definition.WarningLevel), "0", "kByte", RateUnitEnum.second, 0, true);
                    message = "(LOGW1" + "," + bytesTotalPerSecondTag + "," + perSecondTag + "," + bytesReceivedTotalPerSecondTag + "," + bytesSentTotalPerSecondTag + ")";
                    break;
                }
            // Same layout as the warning case, but with the Error category, the LOGE1 key and
            // ErrorLevel as the threshold.
            case ResultCode.NetworkLoadTooHighError:
                {
                    if (!bytesTotalPerSecond.HasValue)
                        break;
                    deviceLogTypeId = (short)LogMessageCategory.Error;
                    var bytesTotalPerSecondTag = LanguageTagHelper.CreateSensorValueTag(bytesTotalPerSecond, "#,##0.00", "kByte", RateUnitEnum.second, 0, true);
                    var bytesReceivedTotalPerSecondTag = LanguageTagHelper.CreateSensorValueTag(bytesReceivedPerSecond, "#,##0.00", "kByte", RateUnitEnum.second, 0, true);
                    var bytesSentTotalPerSecondTag = LanguageTagHelper.CreateSensorValueTag(bytesSentPerSecond, "#,##0.00", "kByte", RateUnitEnum.second, 0, true);
                    var perSecondTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Long.FromValue(definition.ErrorLevel), "0", "kByte", RateUnitEnum.second, 0, true);
                    message = "(LOGE1" + "," + bytesTotalPerSecondTag + "," + perSecondTag + "," + bytesReceivedTotalPerSecondTag + "," + bytesSentTotalPerSecondTag + ")";
                    break;
                }
            // Address-only errors tag the device address as a literal; the hostname lookup case
            // below also adds the numeric error code.
            case ResultCode.InvalidHost:
                {
                    deviceLogTypeId = (short)LogMessageCategory.Error;
                    message = "(LOGEI" + "," + LanguageTagHelper.CreateLiteralTag(deviceAddress) + ")";
                    break;
                }
            case ResultCode.HostnameLookupError:
                {
                    deviceLogTypeId = (short)LogMessageCategory.Error;
                    message = "(LOGED" + "," + LanguageTagHelper.CreateLiteralTag(deviceAddress) + "," + LanguageTagHelper.CreateLiteralTag(errorCode) + ")";
                    break;
                }
            case ResultCode.TimeoutError:
                {
                    deviceLogTypeId = (short)LogMessageCategory.Error;
                    message = "(LOGET" + "," + LanguageTagHelper.CreateLiteralTag(deviceAddress) + ")";
                    break;
                }
            // Logs only the error code, without the device address.
            case ResultCode.UnexpectedEmptyResult:
                {
                    deviceLogTypeId = (short)LogMessageCategory.Error;
                    message = "(LOGEE" + "," + LanguageTagHelper.CreateLiteralTag(errorCode) + ")";
                    break;
                }
            // Names the interface from the definition, one reason definition must be non-null
            // here.
            case ResultCode.UnknownInterface:
                {
                    deviceLogTypeId = (short)LogMessageCategory.Error;
                    message = "(LOGENI" + "," + LanguageTagHelper.CreateLiteralTag(definition.NetworkInterface) + ")";
                    break;
                }
            // Shares its message layout with the default case but keeps the UnhandledError
            // category instead of Error.
            case ResultCode.ErrorIgnored:
                {
                    deviceLogTypeId = (short)LogMessageCategory.UnhandledError;
                    message = "(LOGU" + "," + LanguageTagHelper.CreateLiteralTag(deviceAddress) + "," + LanguageTagHelper.CreateLiteralTag(resultCode) + "," + LanguageTagHelper.CreateLiteralTag(errorMessage) + "," + LanguageTagHelper.CreateLiteralTag(errorCode) + ")";
                    break;
                }
            // Any code not listed, including values outside the ResultCode enum, logs as Error
            // with the address, raw result code, error message and error code.
            default:
                {
                    deviceLogTypeId = (short)LogMessageCategory.Error;
                    message = "(LOGU" + "," + LanguageTagHelper.CreateLiteralTag(deviceAddress) + "," + LanguageTagHelper.CreateLiteralTag(resultCode) + "," + LanguageTagHelper.CreateLiteralTag(errorMessage) + "," + LanguageTagHelper.CreateLiteralTag(errorCode) + ")";
                    break;
                }
        }

        // Only the rate cases can leave message null; an empty or whitespace message also yields
        // no record.
        if (!string.IsNullOrWhiteSpace(message))
        {
            return new LogRecord()
            {
                DeviceLogTypeId = deviceLogTypeId,
                ResultCode = resultCode,
                Message = message,
                TimestampUtc = timestampUtc,
            };
        }
        else return null;
    }
	
	   
    /// <summary>
    /// Builds named JSON blocks for a result: an ErrorInfo block first when the result code is not
    /// OK, then a LinuxNetworkOverview block in every case, so a failed result gives two blocks and
    /// an OK one gives one. A null result gives an empty list. definition, detailCode and the blob
    /// callbacks are not read.
    /// </summary>
    public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(LinuxNetworkSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
    {
        if (result != null)
        {
            var logBlocks = new List<Tuple<string, string>>();

            // Add ErrorInfo if appropriate
            if (result.ResultCode != (short)ResultCode.OK)
            {
                ErrorInfoData errorInfoData = new ErrorInfoData()
                {
                    ResultCode = result.ResultCode,
                    ErrorCode = result.ErrorCode,
                    ErrorMessage = result.ErrorMessage
                };
                logBlocks.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
            }

            // Copies every rate and cumulative total as is, nulls included; the address field
            // combines deviceAddress with the resolved IP through Utils.GetFriendlyIPDetails.
            LinuxNetworkOverviewData linuxNetworkData =
                new LinuxNetworkOverviewData()
                {
                    IPAddressResolved = Utils.GetFriendlyIPDetails(deviceAddress, result.IPAddressResolved),
                    KBytesTotalPerSecond = result.KBytesTotalPerSecond,
                    KBytesReceivedPerSecond = result.KBytesReceivedPerSecond,
                    KBytesSentPerSecond = result.KBytesSentPerSecond,
                    TotalBytesReceived = result.TotalBytesReceived,
                    TotalBytesSent = result.TotalBytesSent,
                    PacketsTotalPerSecond = result.PacketsTotalPerSecond,
                    PacketsReceivedPerSecond = result.PacketsReceivedPerSecond,
                    PacketsSentPerSecond = result.PacketsSentPerSecond,
                    TotalPacketsReceived = result.TotalPacketsReceived,
                    TotalPacketsSent = result.TotalPacketsSent,
                    LastTime = (result.LastTime).ToString()
                };

            logBlocks.Add(new Tuple<string, string>("LinuxNetworkOverview", linuxNetworkData.ToJson()));
            return logBlocks;
        }
        else
        {
            return new List<Tuple<string, string>>();
        }
    }

    /// <summary>
    /// Same blocks as GetLogBlocksForResult, built from a snapshot; status is not read.
    /// </summary>
    public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(LinuxNetworkSensorDefinition definition, string
                               deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
    {
        if (snapshot != null)
        {
            var logBlocks = new List<Tuple<string, string>>();

            // Add ErrorInfo if appropriate
            if (snapshot.ResultCode != (short)ResultCode.OK)
            {
                ErrorInfoData errorInfoData = new ErrorInfoData()
                {
                    ResultCode = snapshot.ResultCode,
                    ErrorCode = snapshot.ErrorCode,
                    ErrorMessage = snapshot.ErrorMessage
                };
                logBlocks.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
            }

            // LastTime comes from the timestampUtc argument wrapped in NullableDateTime, because
            // SensorSnapshot declares no timestamp property, unlike SensorResult.LastTime.
            LinuxNetworkOverviewData linuxNetworkData =
                new LinuxNetworkOverviewData()
                {
                    IPAddressResolved = Utils.GetFriendlyIPDetails(deviceAddress, snapshot.IPAddressResolved),
                    KBytesTotalPerSecond = snapshot.KBytesTotalPerSecond,
                    KBytesReceivedPerSecond = snapshot.KBytesReceivedPerSecond,
                    KBytesSentPerSecond = snapshot.KBytesSentPerSecond,
                    TotalBytesReceived = snapshot.TotalBytesReceived,
                    TotalBytesSent = snapshot.TotalBytesSent,
                    PacketsTotalPerSecond = snapshot.PacketsTotalPerSecond,
                    PacketsReceivedPerSecond = snapshot.PacketsReceivedPerSecond,
                    PacketsSentPerSecond = snapshot.PacketsSentPerSecond,
                    TotalPacketsReceived = snapshot.TotalPacketsReceived,
                    TotalPacketsSent = snapshot.TotalPacketsSent,
                    LastTime = NullableDateTime.Create(timestampUtc).ToString()
                };

            logBlocks.Add(new Tuple<string, string>("LinuxNetworkOverview", linuxNetworkData.ToJson()));
            return logBlocks;
        }
        else
        {
            return new List<Tuple<string, string>>();
        }
    }

    /// <summary>
    /// Throws InvalidOperationException unconditionally, with the detail code and binary id in the
    /// message; no argument is read before that.
    /// </summary>
    public Tuple<string, string, byte[]> GetBinaryForResult(LinuxNetworkSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
    {
        // No binaries used in this sensor.
        throw new System.InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
    }

    /// <summary>
    /// Snapshot counterpart with the same unconditional InvalidOperationException.
    /// </summary>
    public Tuple<string, string, byte[]> GetBinaryForSnapshot(LinuxNetworkSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
    {
        // No binaries used in this sensor.
        throw new System.InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
    }

    /// <summary>
    /// Turns a missing rate into SensorValueFactory.Null so ComputeLogRecord can test HasValue, and
    /// a present rate into a Float value; null gives Null, 12.5f gives a Float of 12.5.
    /// </summary>
    private SensorValue ComputeSensorValue(float? value)
    {
        if (!value.HasValue)
            return SensorValueFactory.Null;
        else return SensorValueFactory.Float.FromValue(value);
    }
}

}
