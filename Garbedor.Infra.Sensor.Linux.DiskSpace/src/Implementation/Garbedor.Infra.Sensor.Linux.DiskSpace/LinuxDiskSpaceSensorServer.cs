/*
 * Exposes Linux disk space readings to the sensor framework as two data feeds, free space (id 0)
 * and free percentage (id 1), and turns results and snapshots into log records and log blocks.
 * Each value getter switches on the same two feed ids declared in GetDataFeedDefinitions, so
 * adding a feed means extending every switch. Both log record methods go through ComputeLogRecord,
 * which maps a result code to a log type and a tagged message that depends on the file system
 * setting. The log block methods emit an optional error block followed by an overview block, and
 * binary lookups always throw.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Linux.DiskSpace
{
    
    public class LinuxDiskSpaceSensorServer :
        SensorServerBase<LinuxDiskSpaceSensorDefinition, SensorSnapshot, SensorResult, StoragePeriodResult>
    {
        /// <summary>
        /// Reports a single credential set for this sensor.
        /// </summary>
        public int NumberOfCredentialSets => 1;
        
        /// <summary>
        /// Declares the feeds in id order; ids 0 and 1 must match the cases in every value getter
        /// below, which throw for any other id. The free space feed is a long labelled MByte with
        /// thousands separators, and the percentage is a float with format "0".
        /// </summary>
        protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(LinuxDiskSpaceSensorDefinition definition)
        {
            var ret = new List<DataFeedDef>
            {
                new DataFeedDef { DataFeedId = 0, Description = "Free diskspace (MB)", DisplayName = "Free diskspace", Type = DataFeedDefType.Long, UnitOfMeasurement = "MByte", Format = "#,##0", RateUnit = default(RateUnitEnum), UnitAdjustmentFactor = 0, UseSpace = false },
                new DataFeedDef { DataFeedId = 1, Description = "Free diskspace %", DisplayName = "Free diskspace", Type = DataFeedDefType.Float, UnitOfMeasurement = "%", Format = "0", RateUnit = default(RateUnitEnum), UnitAdjustmentFactor = 0, UseSpace = false }
            };
            return ret;
        }

        
        /// <summary>
        /// Reads the value for a device period from SensorResult, whose percentage is null when
        /// either reading is missing. Feed ids other than 0 or 1 throw ArgumentException.
        /// </summary>
        protected override SensorValue GetDataFeedValueForDevicePeriod(LinuxDiskSpaceSensorDefinition definition, short dataFeedId, SensorResult result)
        {
            switch (dataFeedId)
            {
                case 0:
                    return SensorValueFactory.Long.FromValue(result.FreeDiskSpace);

                case 1:
                    return SensorValueFactory.Float.FromValue(result.FreeDiskSpacePercent);

                default:
                    throw new ArgumentException($"Unkown dataFeedId {dataFeedId}");
            }
        }

       
        /// <summary>
        /// Same mapping for a storage period. Here both values are non-nullable, so a zero total
        /// yields a 0 percentage rather than a missing value.
        /// </summary>
        protected override SensorValue GetDataFeedValueForStoragePeriod(LinuxDiskSpaceSensorDefinition definition, short dataFeedId, StoragePeriodResult result)
        {
            switch (dataFeedId)
            {
                case 0:
                    return SensorValueFactory.Long.FromValue(result.FreeDiskSpace);

                case 1:
                    return SensorValueFactory.Float.FromValue(result.FreeDiskSpacePercent);

                default:
                    throw new ArgumentException($"Unkown dataFeedId {dataFeedId}");
            }
        }

        
        /// <summary>
        /// Pairs each feed value with the result's LastTime; the periodEndTimeUtc argument is not
        /// used for the timestamp.
        /// </summary>
        protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(LinuxDiskSpaceSensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
        {
            switch (dataFeedId)
            {
                case 0:
                    return SensorValueWithTimestamp.Long(result.LastTime, result.FreeDiskSpace);

                case 1:
                    return SensorValueWithTimestamp.Float(result.LastTime, result.FreeDiskSpacePercent);

                default:
                    throw new ArgumentException($"Unkown dataFeedId {dataFeedId}");
            }
        }

        
        /// <summary>
        /// Same feed mapping, applied to a snapshot's nullable readings.
        /// </summary>
        protected override SensorValue GetDataFeedValueForSnapshot(LinuxDiskSpaceSensorDefinition definition, short dataFeedId, SensorSnapshot snapshot)
        {
            switch (dataFeedId)
            {
                case 0:
                    return SensorValueFactory.Long.FromValue(snapshot.FreeDiskSpace);

                case 1:
                    return SensorValueFactory.Float.FromValue(snapshot.FreeDiskSpacePercent);

                default:
                    throw new ArgumentException($"Unkown dataFeedId {dataFeedId}");
            }
        }

        
        /// <summary>
        /// Returns at most one JSON log record for a period result. The list is empty when the
        /// result is null or when ComputeLogRecord yields no record, for example a low-space
        /// warning with no free space value.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForResult(LinuxDiskSpaceSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
        {
            if (result == null)
                return new List<string>();
            var record = ComputeLogRecord(definition, deviceAddress, SensorValueFactory.Long.FromValue(result.TotalDiskSpace), SensorValueFactory.Long.FromValue(result.FreeDiskSpace), SensorValueFactory.Float.FromValue(result.FreeDiskSpacePercent), result.ResultCode, result.ErrorCode, result.ErrorMessage, periodEndTimeUtc);
            if (record != null)
                return new List<string> { record.ToJson() };
            return new List<string>();
        }

        
        /// <summary>
        /// Counterpart of GetLogRecordsForResult for snapshots, stamped with the snapshot time
        /// instead of the period end; the status argument is not read.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForSnapshot(LinuxDiskSpaceSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
        {
            if (snapshot == null)
                return new List<string>();

            var record = ComputeLogRecord(definition, deviceAddress, SensorValueFactory.Long.FromValue(snapshot.TotalDiskSpace), SensorValueFactory.Long.FromValue(snapshot.FreeDiskSpace), SensorValueFactory.Float.FromValue(snapshot.FreeDiskSpacePercent), snapshot.ResultCode, snapshot.ErrorCode, snapshot.ErrorMessage, timestampUtc);
            if (record != null)
                return new List<string> { record.ToJson() };

            return new List<string>();
        }

        /// <summary>
        /// Builds one log record from already wrapped values and returns null when there is no
        /// definition or the chosen branch leaves the message empty. The message is a parenthesised
        /// list that starts with a key, followed by value or literal tags built by
        /// LanguageTagHelper.
        /// </summary>
        private LogRecord ComputeLogRecord(LinuxDiskSpaceSensorDefinition definition, string deviceAddress, SensorValue totalDiskSpace, SensorValue freeDiskSpace, SensorValue freeDiskSpacePercent, short resultCode, int errorCode, string errorMessage, DateTime timestampUtc)
        {
            if (definition == null)
                return null;

            // These defaults stand for cases that set nothing; a message still null at the end
            // means no record.
            short logType = DeviceLogType.Unknown;
            string message = null;
            var result = (ResultCode)resultCode;

            var totalDiskStr = string.Empty;
            var freeDiskStr = string.Empty;
            var freeDiskPercentStr = string.Empty;
            var warningLevelStr = string.Empty;
            switch (result)
            {
                // Success logs the percentage, total and free space. When a file system is
                // configured, the FS variant of the key also carries its name as a literal.
                case ResultCode.OK:
                    logType = DeviceLogType.OK;
                    totalDiskStr = LanguageTagHelper.CreateSensorValueTag(totalDiskSpace, "#,##0", "MByte");
                    freeDiskStr = LanguageTagHelper.CreateSensorValueTag(freeDiskSpace, "#,##0", "MByte");
                    freeDiskPercentStr = LanguageTagHelper.CreateSensorValueTag(freeDiskSpacePercent, "0", "%");
                    if (string.IsNullOrWhiteSpace(definition.FileSystem))
                        message = $"(LogOK,{freeDiskPercentStr},{totalDiskStr},{freeDiskStr})";
                    else
                        message = $"(LogOKFS,{freeDiskPercentStr},{totalDiskStr},{freeDiskStr},{LanguageTagHelper.CreateLiteralTag(definition.FileSystem)})";
                    break;

                case ResultCode.FreeDiskSpaceTooLowWarning:
                    // Without a free space value no message is built, so ComputeLogRecord returns
                    // null for this code.
                    if (freeDiskSpace.HasValue)
                    {
                        logType = DeviceLogType.Warning;
                        freeDiskStr = LanguageTagHelper.CreateSensorValueTag(freeDiskSpace, "#,##0", "MByte");
                        freeDiskPercentStr = LanguageTagHelper.CreateSensorValueTag(freeDiskSpacePercent, "0", "%");
                        // The threshold shown is the definition's warning level, formatted as a
                        // whole percentage next to the measured one.
                        warningLevelStr = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.DiskFreeWarningLevel), "0", "%");
                        if (string.IsNullOrWhiteSpace(definition.FileSystem))
                            message = $"(LOGWD,{freeDiskPercentStr},{warningLevelStr})";
                        else
                            message = $"(LOGWDFS,{freeDiskPercentStr},{warningLevelStr},{LanguageTagHelper.CreateLiteralTag(definition.FileSystem)})";
                    }
                    break;

                case ResultCode.FreeDiskSpaceTooLowError:
                    if (freeDiskSpace.HasValue)
                    {
                        logType = DeviceLogType.Error;
                        freeDiskStr = LanguageTagHelper.CreateSensorValueTag(freeDiskSpace, "#,##0", "MByte");
                        freeDiskPercentStr = LanguageTagHelper.CreateSensorValueTag(freeDiskSpacePercent, "0", "%");
                        // Uses DiskFreeErrorLevel instead of the warning level, although it is
                        // stored in the same warningLevelStr local.
                        warningLevelStr = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.DiskFreeErrorLevel), "0", "%");
                        if (string.IsNullOrWhiteSpace(definition.FileSystem))
                            message = $"(LOGED,{freeDiskPercentStr},{warningLevelStr})";
                        else                            
                            message = $"(LOGEDFS,{freeDiskPercentStr},{warningLevelStr},{LanguageTagHelper.CreateLiteralTag(definition.FileSystem)})";
                    }
                    break;

                // Invalid host and timeout messages name only the device address. Lookup failures
                // also include the numeric result code, the error message and the error code.
                case ResultCode.InvalidHost:
                    logType = DeviceLogType.Error;
                    message = $"(LOGEI,{LanguageTagHelper.CreateLiteralTag(deviceAddress)})";
                    break;

                case ResultCode.HostnameLookupError:
                    logType = DeviceLogType.Error;
                    message = $"(LOGU,{LanguageTagHelper.CreateLiteralTag(deviceAddress)},{LanguageTagHelper.CreateLiteralTag(resultCode)},{LanguageTagHelper.CreateLiteralTag(errorMessage)},{LanguageTagHelper.CreateLiteralTag(errorCode)})";
                    break;

                case ResultCode.TimeoutError:
                    logType = DeviceLogType.Error;
                    message = $"(LOGET,{LanguageTagHelper.CreateLiteralTag(deviceAddress)})";
                    break;

                case ResultCode.UnexpectedEmptyResult:
                    logType = DeviceLogType.Error;
                    message = $"(LOGEE,{LanguageTagHelper.CreateLiteralTag(errorCode)})";
                    break;

                // An ignored error still produces a record with the full detail list, but with the
                // Unknown log type rather than Error.
                case ResultCode.ErrorIgnored:
                    logType = DeviceLogType.Unknown;
                    message = $"(LOGU,{LanguageTagHelper.CreateLiteralTag(deviceAddress)},{LanguageTagHelper.CreateLiteralTag(resultCode)},{LanguageTagHelper.CreateLiteralTag(errorMessage)},{LanguageTagHelper.CreateLiteralTag(errorCode)})";
                    break;

                // Every other code is logged as an Error with the same detail list. This includes
                // ConnectionError, AuthenticationError and UnknownError from the enum, and any
                // value outside it.
                default:
                    logType = DeviceLogType.Error;
                    message = $"(LOGU,{LanguageTagHelper.CreateLiteralTag(deviceAddress)},{LanguageTagHelper.CreateLiteralTag(resultCode)},{LanguageTagHelper.CreateLiteralTag(errorMessage)},{LanguageTagHelper.CreateLiteralTag(errorCode)})";
                    break;
            }

            // Whitespace-only messages count as empty too. The record keeps the raw short result
            // code alongside the mapped log type.
            if (!string.IsNullOrWhiteSpace(message))
                return new LogRecord { DeviceLogTypeId = logType, ResultCode = resultCode, Message = message, TimestampUtc = timestampUtc };

            return null;
        }

        /// <summary>
        /// Returns named JSON blocks for a period result: an ErrorInfo block first when the result
        /// code is nonzero, then always a LinuxDiskSpaceOverview block. A null result gives an
        /// empty list, and detailCode and the blob lookups are not read.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(LinuxDiskSpaceSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (result != null)
            {
                var ret = new List<Tuple<string, string>>();

                if (result.ResultCode != (short)0)
                {
                    var errorInfoData = new ErrorInfoData
                    {
                        ResultCode = result.ResultCode,
                        ErrorCode = result.ErrorCode,
                        ErrorMessage = result.ErrorMessage
                    };
                    ret.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
                }

                // Combines the device address with the resolved IP and reads FileSystem from the
                // definition, so definition must not be null on this path.
                var overviewData = new LinuxDiskSpaceOverviewData
                {
                    IPAddressResolved = Utils.GetFriendlyIPDetails(deviceAddress, result.IPAddressResolved),
                    FileSystem = definition.FileSystem,
                    TotalDiskSpace = result.TotalDiskSpace,
                    FreeDiskSpace = result.FreeDiskSpace,
                    FreeDiskSpacePercent = result.FreeDiskSpacePercent,
                    LastTime = result.LastTime.ToString()
                };
                ret.Add(new Tuple<string, string>("LinuxDiskSpaceOverview", overviewData.ToJson()));

                return ret;
            }
            return new List<Tuple<string, string>>();
        }

        /// <summary>
        /// Counterpart of GetLogBlocksForResult for snapshots; the overview's time comes from the
        /// timestampUtc argument rather than from the snapshot.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(LinuxDiskSpaceSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (snapshot != null)
            {
                var ret = new List<Tuple<string, string>>();

                if (snapshot.ResultCode != (short)0)
                {
                    var errorInfoData = new ErrorInfoData
                    {
                        ResultCode = snapshot.ResultCode,
                        ErrorCode = snapshot.ErrorCode,
                        ErrorMessage = snapshot.ErrorMessage
                    };
                    ret.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
                }

                var overviewData = new LinuxDiskSpaceOverviewData
                {
                    IPAddressResolved = Utils.GetFriendlyIPDetails(deviceAddress, snapshot.IPAddressResolved),
                    FileSystem = definition.FileSystem,
                    TotalDiskSpace = snapshot.TotalDiskSpace,
                    FreeDiskSpace = snapshot.FreeDiskSpace,
                    FreeDiskSpacePercent = snapshot.FreeDiskSpacePercent,
                    LastTime = timestampUtc.ToString()
                };
                ret.Add(new Tuple<string, string>("LinuxDiskSpaceOverview", overviewData.ToJson()));

                return ret;
            }
            return new List<Tuple<string, string>>();
        }

        /// <summary>
        /// This sensor offers no binaries, so every request throws InvalidOperationException naming
        /// the detail code and binary id.
        /// </summary>
        public Tuple<string, string, byte[]> GetBinaryForResult(LinuxDiskSpaceSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException($"No binary available for detail code {detailCode} and binary ID '{binaryId}'.");
        }

        /// <summary>
        /// The snapshot side throws the same way.
        /// </summary>
        public Tuple<string, string, byte[]> GetBinaryForSnapshot(LinuxDiskSpaceSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException($"No binary available for detail code {detailCode} and binary ID '{binaryId}'.");
        }
    }
}
