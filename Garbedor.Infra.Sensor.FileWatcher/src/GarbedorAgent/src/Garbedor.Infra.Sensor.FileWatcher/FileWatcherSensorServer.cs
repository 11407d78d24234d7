/*
 * Turns file watcher sensor output (period results, storage period results and snapshots) into
 * data feed values, localizable log records and JSON log blocks. GetDataFeedDefinitions always
 * declares a file count feed and, when file content is read, a second feed whose type depends on
 * the content and value operations. The GetDataFeedValue methods then map each feed ID to a value
 * from the matching input. Values read from file content pass through ComputeSensorValue, which
 * parses the stored JSON by the definition's value operation, scaling rates through
 * DetermineMultiplicationFactor or mapping integers to enumeration text. ComputeLogRecord turns a
 * result code into a log type and a tagged message, and the log-block methods package error info,
 * an overview and the file content. The class keeps no fields, so each call works only from its
 * arguments and the definition.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using LogTypeIds = Garbedor.Infra.SensorHelper.DeviceLogType;

namespace Garbedor.Infra.Sensor.FileWatcher
{
    /// <summary>
    /// Server-side counterpart of the file watcher sensor, built on SensorServerBase; the four type
    /// arguments fix which definition, snapshot, period result and storage period result types the
    /// overridden value methods receive.
    /// </summary>
    public class FileWatcherSensorServer : SensorServerBase<FileWatcherSensorDefinition, SensorSnapshot, SensorResult, StoragePeriodResult>
    {
        /// <summary>
        /// Forwards the static count from FileWatcherSensor, so the server reports the same number
        /// of credential sets as the sensor type.
        /// </summary>
        public int NumberOfCredentialSets { get { return FileWatcherSensor.NumberOfCredentialSets; } }

        #region implementation SensorServerBase<FileWatcherSensorDefinition, SensorSnapshot, SensorResult, StoragePeriodResult>
        /// <summary>
        /// Builds the feed list in a fixed order: FileCount first, then at most one FileValue feed.
        /// Scan and Value both use the FileValue ID, so the list never holds more than two entries;
        /// with operation None it holds only the count feed.
        /// </summary>
        protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(FileWatcherSensorDefinition definition)
        {
            var dataFeedDefs = new List<DataFeedDef>();

            // The count feed is always present and always an integer with N0 formatting, whatever
            // the content operation is.
            var countDef = new DataFeedDef()
            {
                DataFeedId = (short)Enums.DataFeedId.FileCount,
                Description = "File Count", // Files present in the folder.
                DisplayName = "File Count",
                Type = DataFeedDefType.Integer,
                UnitOfMeasurement = string.Empty,
                Format = "N0"
            };
            dataFeedDefs.Add(countDef);

            // When content is not read there is no measured value, so only the count feed is
            // returned.
            if (definition.FileWatcherContentOperation != FileWatcherContentOperationEnum.None)
            {
                // Add extra datafeed
                DataFeedDef dataFeedDef = null;
                // An operation other than Scan or Value leaves dataFeedDef null, which the check
                // after the switch filters out.
                switch (definition.FileWatcherContentOperation)
                {
                    // A scan yields a count of regular expression matches, so this feed is a plain
                    // integer with no unit, independent of the definition's value type and
                    // formatting.
                    case FileWatcherContentOperationEnum.Scan:
                        dataFeedDef = new DataFeedDef()
                        {
                            DataFeedId = (short)Enums.DataFeedId.FileValue,
                            Description = "Match Count", // Nr of regex matches found in the file.
                            DisplayName = "Match Count",
                            Type = DataFeedDefType.Integer,
                            UnitOfMeasurement = string.Empty,
                            Format = "N0"
                        };
                        break;
                    case FileWatcherContentOperationEnum.Value:
                        // Check special handling (enums) and use that value in datafeedDef.
                        if (definition.ResultValueOperation == ResultValueOperationEnum.Enumeration)
                        {
                            dataFeedDef = new DataFeedDef()
                            {
                                DataFeedId = (short)Enums.DataFeedId.FileValue,
                                Description = definition.Description,
                                DisplayName = definition.DisplayName,
                                Type = DataFeedDefType.String, // Always return string values.
                                UnitOfMeasurement = string.Empty,
                                RateUnit = RateUnitEnum.none,
                                UnitAdjustmentFactor = 0,
                                Format = string.Empty,
                                UseSpace = false
                            };
                        }
                        else
                        {
                            // Plain and rate values keep the definition's own type, unit, rate
                            // unit, adjustment factor and format string, so the feed displays the
                            // value the way the definition describes it.
                            dataFeedDef = new DataFeedDef()
                            {
                                DataFeedId = (short)Enums.DataFeedId.FileValue,
                                Description = definition.Description,
                                DisplayName = definition.DisplayName,
                                Type = definition.ResultValueType,
                                UnitOfMeasurement = definition.UnitOfMeasurement,
                                RateUnit = definition.RateUnit,
                                UnitAdjustmentFactor = definition.UnitAdjustmentFactor,
                                Format = definition.FormatString,
                                UseSpace = false,
                            };
                        }
                        break;
                }

                // Guards against an operation that the switch above does not handle, so no null
                // entry reaches the returned list.
                if (dataFeedDef != null)
                {
                    dataFeedDefs.Add(dataFeedDef);
                }
            }

            return dataFeedDefs;
        }

        /// <summary>
        /// For a device period the file count comes straight from the result, and FileValue uses
        /// the period average stored in Avg. Any feed ID other than the two declared ones throws
        /// ArgumentException.
        /// </summary>
        protected override SensorValue GetDataFeedValueForDevicePeriod(FileWatcherSensorDefinition definition, short dataFeedId, SensorResult result)
        {
            switch (dataFeedId)
            {
                case (short)Enums.DataFeedId.FileCount:
                    return SensorValueFactory.Integer.FromValue(result.FileCount);

                case (short)Enums.DataFeedId.FileValue: // Dedicated Measurement or Match Count
                    // A scan's value is a match count, so it is parsed as an integer directly and
                    // the definition's value operation is not applied.
                    if (definition.FileWatcherContentOperation == FileWatcherContentOperationEnum.Scan)
                    {
                        return SensorValueFactory.Parse(DataFeedDefType.Integer, result.Avg);
                    } 
                    else
                    {
                        // Value feeds go through ComputeSensorValue so that rate scaling or
                        // enumeration mapping matches what the feed definition declared.
                        return this.ComputeSensorValue(definition, result.Avg);
                    }

                default: throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
            }
        }

        /// <summary>
        /// Same mapping as the device period variant, but the content value is read from the
        /// storage period result's Value field.
        /// </summary>
        protected override SensorValue GetDataFeedValueForStoragePeriod(FileWatcherSensorDefinition definition, short dataFeedId, StoragePeriodResult result)
        {
            switch (dataFeedId)
            {
                case (short)Enums.DataFeedId.FileCount:
                    return SensorValueFactory.Integer.FromValue(result.FileCount);

                case (short)Enums.DataFeedId.FileValue: // Dedicated Measurement or Match Count
                    // Scan values are parsed as integers and other values go through
                    // ComputeSensorValue, as in the other value methods.
                    if (definition.FileWatcherContentOperation == FileWatcherContentOperationEnum.Scan)
                    {
                        return SensorValueFactory.Parse(DataFeedDefType.Integer, result.Value);
                    }
                    else
                    {
                        return this.ComputeSensorValue(definition, result.Value);
                    }

                default: throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
            }

        }

        /// <summary>
        /// A snapshot holds a single reading, so FileValue is taken from LastValue instead of an
        /// average.
        /// </summary>
        protected override SensorValue GetDataFeedValueForSnapshot(FileWatcherSensorDefinition definition, short dataFeedId, SensorSnapshot snapshot)
        {
            switch (dataFeedId)
            {
                case (short)Enums.DataFeedId.FileCount:
                    return SensorValueFactory.Integer.FromValue(snapshot.FileCount);

                case (short)Enums.DataFeedId.FileValue: // Dedicated Measurement or Match Count
                    if (definition.FileWatcherContentOperation == FileWatcherContentOperationEnum.Scan)
                    {
                        return SensorValueFactory.Parse(DataFeedDefType.Integer, snapshot.LastValue);
                    }
                    else
                    {
                        return this.ComputeSensorValue(definition, snapshot.LastValue);
                    }

                default: throw new ArgumentException(string.Format("Unkown dataFeedId {0}", dataFeedId));
            }
        }

        /// <summary>
        /// Returns the most recent reading paired with LastTime; the file count is also stamped
        /// with LastTime, not with periodEndTimeUtc.
        /// </summary>
        protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(FileWatcherSensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
        {
            switch (dataFeedId)
            {
                case (short)Enums.DataFeedId.FileCount:
                    return SensorValueWithTimestamp.Integer(result.LastTime, result.FileCount);

                case (short)Enums.DataFeedId.FileValue: // Dedicated Measurement or Match Count
                    if (definition.FileWatcherContentOperation == FileWatcherContentOperationEnum.Scan)
                    {
                        // Count is an integer.
                        var sensorValue = SensorValueFactory.Parse(DataFeedDefType.Integer, result.LastValue);
                        return SensorValueWithTimestamp.FromSensorValue(result.LastTime, sensorValue);
                    }
                    else
                    {
                        // Compute value
                        var sensorValue = ComputeSensorValue(definition, result.LastValue);

                        // A computed value that renders as empty text, or a missing LastTime,
                        // yields SensorValueWithTimestamp.Null so no timestamped value is reported
                        // without both parts.
                        if (string.IsNullOrEmpty(sensorValue.ToString()) || !result.LastTime.HasValue)
                        {
                            return SensorValueWithTimestamp.Null;
                        }
                        else
                        {
                            return SensorValueWithTimestamp.FromSensorValue(result.LastTime, sensorValue);
                        }

                    }

                default: throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
            }
        }

        /// <summary>
        /// Produces zero or one JSON log record for a period result. A null result gives an empty
        /// list, and so does a result code whose case in ComputeLogRecord builds no message.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForResult(FileWatcherSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
        {
            if (result == null)
            {
                return new List<string>();
            }

            // The count and size are wrapped as sensor values so that ComputeLogRecord can check
            // HasValue and format them as language tags.
            var countSensorValue = SensorValueFactory.Integer.FromValue(result.FileCount);
            var sizeSensorValue = SensorValueFactory.Long.FromValue(result.FileSize);
            // The average is passed as ComputeLogRecord's result argument, which the OK messages
            // use; the last value drives the threshold messages. Both are computed with the
            // definition's value operation.
            var avgSensorValue = ComputeSensorValue(definition, result.Avg);
            var lastSensorValue = ComputeSensorValue(definition, result.LastValue);
            var logRecord = ComputeLogRecord(definition, countSensorValue, sizeSensorValue, result.FileLastWriteTimeUtc, result.UtcNow, avgSensorValue, lastSensorValue, result.ResultCode, result.ErrorCode, result.ErrorMessage, periodEndTimeUtc);
            // ComputeLogRecord returns null when no message was built, for example a value
            // threshold code with no last value, so no record is emitted.
            if (logRecord != null)
            {
                return new List<string>() { logRecord.ToJson() };
            }
            else
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// A snapshot has only one reading, so LastValue is computed twice and passed as both the
        /// average and the last value.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForSnapshot(FileWatcherSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
        {
            var countSensorValue = SensorValueFactory.Integer.FromValue(snapshot.FileCount);
            var sizeSensorValue = SensorValueFactory.Long.FromValue(snapshot.FileSize);
            var avgSensorValue = ComputeSensorValue(definition, snapshot.LastValue);
            var lastSensorValue = ComputeSensorValue(definition, snapshot.LastValue);
            var logRecord = ComputeLogRecord(definition, countSensorValue, sizeSensorValue, snapshot.FileLastWriteTimeUtc, snapshot.UtcNow, avgSensorValue, lastSensorValue, snapshot.ResultCode, snapshot.ErrorCode, snapshot.ErrorMessage, timestampUtc);
            // As with results, a null record from ComputeLogRecord becomes an empty list instead
            // of a list with a null entry.
            if (logRecord != null)
            {
                return new List<string>() { logRecord.ToJson() };
            }
            else
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns named JSON blocks in this order: ErrorInfo only when the result code is not OK,
        /// then FileWatcherOverview every time, then FileContent only when content was captured. A
        /// null result gives an empty list.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(FileWatcherSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc,
            short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (result != null)
            {
                var logBlocks = new List<Tuple<string, string>>();

                // Error details are added only for a non-OK code, so a successful result carries
                // no ErrorInfo block.
                if (result.ResultCode != (short)ResultCode.OK)
                {
                    ErrorInfoData errorInfoData = new ErrorInfoData();
                    errorInfoData.ResultCode = result.ResultCode;
                    errorInfoData.ErrorCode = result.ErrorCode;
                    errorInfoData.ErrorMessage = result.ErrorMessage;
                    logBlocks.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
                }

                // The overview combines result statistics with the definition's display settings.
                // A missing file size becomes 0, and the timestamps are stored as text through
                // ToString.
                FileWatcherOverviewData fileWatcherOverviewData = new FileWatcherOverviewData
                {
                    FileCount = result.FileCount,
                    FoundFilename = result.FileName,
                    FileSize = result.FileSize.HasValue ? result.FileSize.Value : 0,
                    FileLastWriteTimeUtc = result.FileLastWriteTimeUtc.ToString(),

                    HasResultValues = definition.FileWatcherContentOperation != FileWatcherContentOperationEnum.None,
                    Type = definition.ResultValueType,
                    Count = result.SampleCount,
                    Average = result.Avg,
                    Max = result.Max,
                    Min = result.Min,
                    LastValue = result.LastValue,
                    LastTime = result.LastTime.ToString(),

                    Format = definition.FormatString,
                    UnitAdjustmentFactor = definition.UnitAdjustmentFactor,
                    UnitOfMeasurement = definition.UnitOfMeasurement,
                    RateUnit = definition.RateUnit,
                    UseSpace = false,
                };

                logBlocks.Add(new Tuple<string, string>("FileWatcherOverview", fileWatcherOverviewData.ToJson()));
                
                // The FileContent block is omitted when no content was captured or the captured
                // content is an empty string.
                if (!string.IsNullOrEmpty(result.FileContent))
                {
                    var fileContentData = new FileContentData() { FileContent = result.FileContent };
                    logBlocks.Add(new Tuple<string, string>("FileContent", fileContentData.ToJson()));
                }

                return logBlocks;
            }
            else
            {
                return new List<Tuple<string, string>>();
            }
        }

        /// <summary>
        /// Same block layout as GetLogBlocksForResult, built from a single snapshot. A null
        /// snapshot gives an empty list.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(FileWatcherSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc,
            short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (snapshot != null)
            {
                var logBlocks = new List<Tuple<string, string>>();

                if (snapshot.ResultCode != (short)ResultCode.OK)
                {
                    ErrorInfoData errorInfoData = new ErrorInfoData();
                    errorInfoData.ResultCode = snapshot.ResultCode;
                    errorInfoData.ErrorCode = snapshot.ErrorCode;
                    errorInfoData.ErrorMessage = snapshot.ErrorMessage;
                    logBlocks.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
                }

                // A snapshot is one sample, so Count is 1 and Average, Max, Min and LastValue all
                // repeat LastValue.
                FileWatcherOverviewData fileWatcherOverviewData = new FileWatcherOverviewData
                {
                    FileCount = snapshot.FileCount,
                    FoundFilename = snapshot.FileName,
                    FileSize = snapshot.FileSize.HasValue ? snapshot.FileSize.Value : 0,
                    FileLastWriteTimeUtc = snapshot.FileLastWriteTimeUtc.ToString(),

                    HasResultValues = definition.FileWatcherContentOperation != FileWatcherContentOperationEnum.None,
                    Type = definition.ResultValueType,
                    Count = 1,
                    Average = snapshot.LastValue,
                    Max = snapshot.LastValue,
                    Min = snapshot.LastValue,
                    LastValue = snapshot.LastValue,
                    LastTime = snapshot.LastTime.ToString(),

                    Format = definition.FormatString,
                    UnitAdjustmentFactor = definition.UnitAdjustmentFactor,
                    UnitOfMeasurement = definition.UnitOfMeasurement,
                    RateUnit = definition.RateUnit,
                    UseSpace = false,
                };

                logBlocks.Add(new Tuple<string, string>("FileWatcherOverview", fileWatcherOverviewData.ToJson()));

                // As in the result variant, content is attached only when it is non-empty.
                if (!string.IsNullOrEmpty(snapshot.FileContent))
                {
                    var fileContentData = new FileContentData() { FileContent = snapshot.FileContent };
                    logBlocks.Add(new Tuple<string, string>("FileContent", fileContentData.ToJson()));
                }

                return logBlocks;
            }
            else
            {
                return new List<Tuple<string, string>>();
            }
        }

        /// <summary>
        /// This sensor offers no binary attachments, so any request throws
        /// InvalidOperationException that names the detail code and binary ID.
        /// </summary>
        public Tuple<string, string, byte[]> GetBinaryForResult(FileWatcherSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc,
            short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        /// <summary>
        /// Same as GetBinaryForResult: no binary exists for snapshots either.
        /// </summary>
        public Tuple<string, string, byte[]> GetBinaryForSnapshot(FileWatcherSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc,
            short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        /// <summary>
        /// Maps a result code to a log type (OK, Warning or Error) and a language-tag message of
        /// the form (Key,arg1,arg2) whose arguments come from LanguageTagHelper. It returns null
        /// when no message was built, which happens only in the content and value threshold cases
        /// when lastValue has no value.
        /// </summary>
        private LogRecord ComputeLogRecord(FileWatcherSensorDefinition definition,
                                           SensorValue fileCount,
                                           SensorValue fileSize,
                                           NullableDateTime fileLastWriteUtc,
                                           NullableDateTime utcNow,
                                           SensorValue result, 
                                           SensorValue lastValue, 
                                           short resultCode, 
                                           int errorCode, 
                                           string errorMessage, 
                                           DateTime timestampUtc)
        {
            // Determine the result.
            ResultCode resultCodeEnum = (ResultCode)resultCode;

            // CLR type behind the definition's value type; the value threshold cases use it to
            // convert the configured level before wrapping it as a sensor value.
            var resultValueType = DataFeedDef.GetApplicableType(definition.ResultValueType);

            // Create specific log record message and get log type id from resultCode.
            short logTypeId = LogTypeIds.OK;
            // These text slots are reused across cases: sizeAsText holds a timestamp in the
            // update-time cases, and in the content and value threshold cases countAsText is
            // overwritten with the configured level.
            string countAsText = string.Empty;
            string sizeAsText = string.Empty;
            string thresholdAsText = string.Empty;
            string message = null;
            object value = null;
            // The count tag is prepared up front because the OK/None message and every file-count
            // message use it; it stays empty when the count is unknown.
            if (fileCount.HasValue)
            {
                countAsText = LanguageTagHelper.CreateSensorValueTag(fileCount, "N0", "");
            }
            switch (resultCodeEnum)
            {
                case ResultCode.OK:
                    logTypeId = LogTypeIds.OK;
                    // An OK result is described according to the content operation: the file count
                    // for None, the match count for Scan, or the formatted value for Value.
                    switch (definition.FileWatcherContentOperation)
                    {
                        case FileWatcherContentOperationEnum.None:
                            message = string.Format("(LogOK,{0})", countAsText);
                            break;

                        case FileWatcherContentOperationEnum.Scan:
                            // Here result is the average (or the snapshot's last value), formatted
                            // as an N0 integer because it is a match count.
                            thresholdAsText = this.CreateSensorValueTagInteger(result);
                            message = string.Format("(LogOKS,{0})", thresholdAsText);
                            break;

                        case FileWatcherContentOperationEnum.Value:
                            // Value results use the definition's format, unit, rate unit and
                            // adjustment factor through CreateSensorValueTag.
                            thresholdAsText = this.CreateSensorValueTag(definition, result);
                            message = string.Format("(LogOKV,{0})", thresholdAsText);
                            break;

                        default:
                            // An operation outside the three known ones cannot be described, so it
                            // fails instead of producing a record.
                            throw new ArgumentException("Unknown FileWatcherContentOperation");
                    }
                    break;

                case ResultCode.ImpersonateLogonError:
                    logTypeId = LogTypeIds.Error;
                    // Impersonation failures carry no arguments, so the message is just the key.
                    message = string.Format("(LogELO)");
                    break;

                case ResultCode.ImpersonateError:
                    logTypeId = LogTypeIds.Error;
                    message = string.Format("(LogEIM)");
                    break;

                case ResultCode.InvalidFilePathError:
                    logTypeId = LogTypeIds.Error;
                    // The invalid path case shows the configured FilePath as a literal tag instead
                    // of the error message.
                    message = string.Format("(LogEIFP,{0})", LanguageTagHelper.CreateLiteralTag(definition.FilePath));
                    break;

                case ResultCode.FileNotFound:
                    logTypeId = LogTypeIds.Error;
                    // Missing file and missing directory show the sensor's error message as a
                    // literal argument.
                    message = string.Format("(LogEFNF,{0})", LanguageTagHelper.CreateLiteralTag(errorMessage));
                    break;

                case ResultCode.DirectoryDoesNotExists:
                    logTypeId = LogTypeIds.Error;
                    message = string.Format("(LogEDNE,{0})", LanguageTagHelper.CreateLiteralTag(errorMessage));
                    break;

                case ResultCode.FileCountTooHighWarning:
                    logTypeId = LogTypeIds.Warning;
                    // The configured level is converted to the CLR type of the Integer feed type
                    // and then formatted with N0 and no unit. This relies on the definition
                    // holding the level whose breach produced this code.
                    value = Convert.ChangeType(definition.FileCountTooHighWarningLevel.Value, DataFeedDef.GetApplicableType(DataFeedDefType.Integer));
                    thresholdAsText = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Create(DataFeedDefType.Integer, value), "N0", "", RateUnitEnum.none, 0, false);
                    // Arguments are the current file count followed by the level it crossed.
                    message = string.Format("(LogFCWH,{0},{1})", countAsText, thresholdAsText);
                    break;

                case ResultCode.FileCountTooHighError:
                    logTypeId = LogTypeIds.Error;
                    value = Convert.ChangeType(definition.FileCountTooHighErrorLevel.Value, DataFeedDef.GetApplicableType(DataFeedDefType.Integer));
                    thresholdAsText = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Create(DataFeedDefType.Integer, value), "N0", "", RateUnitEnum.none, 0, false);
                    message = string.Format("(LogFCEH,{0},{1})", countAsText, thresholdAsText);
                    break;

                case ResultCode.FileCountTooLowWarning:
                    logTypeId = LogTypeIds.Warning;
                    value = Convert.ChangeType(definition.FileCountTooLowWarningLevel.Value, DataFeedDef.GetApplicableType(DataFeedDefType.Integer));
                    thresholdAsText = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Create(DataFeedDefType.Integer, value), "N0", "", RateUnitEnum.none, 0, false);
                    message = string.Format("(LogFCWL,{0},{1})", countAsText, thresholdAsText);
                    break;

                case ResultCode.FileCountTooLowError:
                    logTypeId = LogTypeIds.Error;
                    value = Convert.ChangeType(definition.FileCountTooLowErrorLevel.Value, DataFeedDef.GetApplicableType(DataFeedDefType.Integer));
                    thresholdAsText = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Create(DataFeedDefType.Integer, value), "N0", "", RateUnitEnum.none, 0, false);
                    message = string.Format("(LogFCEL,{0},{1})", countAsText, thresholdAsText);
                    break;

                // Size messages show the measured size in bytes (empty when unknown) followed by
                // the level, both using N0 formatting with the Byte unit.
                case ResultCode.FileSizeTooHighWarning:
                    logTypeId = LogTypeIds.Warning;
                    if (fileSize.HasValue)
                    {
                        sizeAsText = LanguageTagHelper.CreateSensorValueTag(fileSize, "N0", "Byte");
                    }
                    // File size levels are converted to the CLR type of the Long feed type, since
                    // sizes can exceed the Integer range.
                    value = Convert.ChangeType(definition.FileSizeTooHighWarningLevel.Value, DataFeedDef.GetApplicableType(DataFeedDefType.Long));
                    thresholdAsText = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Create(DataFeedDefType.Long, value), "N0", "Byte");
                    message = string.Format("(LogFSWH,{0},{1})", sizeAsText, thresholdAsText);
                    break;

                case ResultCode.FileSizeTooHighError:
                    logTypeId = LogTypeIds.Error;
                    if (fileSize.HasValue)
                    {
                        sizeAsText = LanguageTagHelper.CreateSensorValueTag(fileSize, "N0", "Byte");
                    }
                    value = Convert.ChangeType(definition.FileSizeTooHighErrorLevel.Value, DataFeedDef.GetApplicableType(DataFeedDefType.Long));
                    thresholdAsText = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Create(DataFeedDefType.Long, value), "N0", "Byte");
                    message = string.Format("(LogFSEH,{0},{1})", sizeAsText, thresholdAsText);
                    break;

                case ResultCode.FileSizeTooLowWarning:
                    logTypeId = LogTypeIds.Warning;
                    if (fileSize.HasValue)
                    {
                        sizeAsText = LanguageTagHelper.CreateSensorValueTag(fileSize, "N0", "Byte");
                    }
                    value = Convert.ChangeType(definition.FileSizeTooLowWarningLevel.Value, DataFeedDef.GetApplicableType(DataFeedDefType.Long));
                    thresholdAsText = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Create(DataFeedDefType.Long, value), "N0", "Byte");
                    message = string.Format("(LogFSWL,{0},{1})", sizeAsText, thresholdAsText);
                    break;

                case ResultCode.FileSizeTooLowError:
                    logTypeId = LogTypeIds.Error;
                    if (fileSize.HasValue)
                    {
                        sizeAsText = LanguageTagHelper.CreateSensorValueTag(fileSize, "N0", "Byte");
                    }
                    value = Convert.ChangeType(definition.FileSizeTooLowErrorLevel.Value, DataFeedDef.GetApplicableType(DataFeedDefType.Long));
                    thresholdAsText = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Create(DataFeedDefType.Long, value), "N0", "Byte");
                    message = string.Format("(LogFSEL,{0},{1})", sizeAsText, thresholdAsText);
                    break;

                // The update-time cases put the file's last write time in sizeAsText and, as the
                // threshold, the boundary time utcNow minus the configured level; for example,
                // utcNow 12:00 and a 30 minute level give 11:30. The boundary appears only when
                // both the last write time and the level are present.
                case ResultCode.FileUpdateTimeTooNewWarning:
                    logTypeId = LogTypeIds.Warning;
                    if (fileLastWriteUtc.HasValue)
                    {
                        sizeAsText = LanguageTagHelper.CreateTimestampTag(fileLastWriteUtc.Value);
                        if (definition.FileUpdateTimeTooNewWarningLevel.HasValue)
                        {                            
                            thresholdAsText = LanguageTagHelper.CreateTimestampTag(utcNow.Value - definition.FileUpdateTimeTooNewWarningLevel.Value); 
                        }
                    }
                    // When the last write time is missing both arguments stay empty, but the
                    // message is still built and a record is still emitted.
                    message = string.Format("(LogFDWH,{0},{1})", sizeAsText, thresholdAsText);
                    break;

                case ResultCode.FileUpdateTimeTooOldWarning:
                    logTypeId = LogTypeIds.Warning;
                    if (fileLastWriteUtc.HasValue)
                    {
                        sizeAsText = LanguageTagHelper.CreateTimestampTag(fileLastWriteUtc.Value);
                        if (definition.FileUpdateTimeTooOldWarningLevel.HasValue)
                        {
                            thresholdAsText = LanguageTagHelper.CreateTimestampTag(utcNow.Value - definition.FileUpdateTimeTooOldWarningLevel.Value);
                        }
                    }
                    message = string.Format("(LogFDWL,{0},{1})", sizeAsText, thresholdAsText);
                    break;

                case ResultCode.FileUpdateTimeTooNewError:
                    logTypeId = LogTypeIds.Error;
                    if (fileLastWriteUtc.HasValue)
                    {
                        sizeAsText = LanguageTagHelper.CreateTimestampTag(fileLastWriteUtc.Value);
                        if (definition.FileUpdateTimeTooNewErrorLevel.HasValue)
                        {
                            thresholdAsText = LanguageTagHelper.CreateTimestampTag(utcNow.Value - definition.FileUpdateTimeTooNewErrorLevel.Value);
                        }
                    }
                    message = string.Format("(LogFDEH,{0},{1})", sizeAsText, thresholdAsText);
                    break;

                case ResultCode.FileUpdateTimeTooOldError:
                    logTypeId = LogTypeIds.Error;
                    if (fileLastWriteUtc.HasValue)
                    {
                        sizeAsText = LanguageTagHelper.CreateTimestampTag(fileLastWriteUtc.Value);
                        if (definition.FileUpdateTimeTooOldErrorLevel.HasValue)
                        {
                            thresholdAsText = LanguageTagHelper.CreateTimestampTag(utcNow.Value - definition.FileUpdateTimeTooOldErrorLevel.Value);
                        }
                    }
                    message = string.Format("(LogFDEL,{0},{1})", sizeAsText, thresholdAsText);
                    break;

                // A file too large for the content operation reports its size in bytes when that
                // size is known.
                case ResultCode.FileSizeTooBigForContentOperation:
                    logTypeId = LogTypeIds.Error;
                    if (fileSize.HasValue)
                    {
                        sizeAsText = LanguageTagHelper.CreateSensorValueTag(fileSize, "N0", "Byte");
                    }                   
                    message = string.Format("(LogEFSB,{0})", sizeAsText);
                    break;

                case ResultCode.ContentScanNoRegularExpression:
                    logTypeId = LogTypeIds.Error;
                    // A scan configured without a regular expression carries no arguments.
                    message = string.Format("(LogESNRE)");
                    break;

                case ResultCode.ContentFileNotFoundError:
                    logTypeId = LogTypeIds.Error;
                    // The content read failures share one shape: a distinct key plus the sensor's
                    // error message as a literal.
                    message = string.Format("(LogCFNF,{0})", LanguageTagHelper.CreateLiteralTag(errorMessage));
                    break;

                case ResultCode.ContentUnauthorizeAccessError:
                    logTypeId = LogTypeIds.Error;
                    message = string.Format("(LogCFUAE,{0})", LanguageTagHelper.CreateLiteralTag(errorMessage));
                    break;

                case ResultCode.ContentIOError:
                    logTypeId = LogTypeIds.Error;
                    message = string.Format("(LogCFIOE,{0})", LanguageTagHelper.CreateLiteralTag(errorMessage));
                    break;

                case ResultCode.ContentSecurityError:
                    logTypeId = LogTypeIds.Error;
                    message = string.Format("(LogCFSCE,{0})", LanguageTagHelper.CreateLiteralTag(errorMessage));
                    break;

                case ResultCode.ContentError:
                    logTypeId = LogTypeIds.Error;
                    message = string.Format("(LogCFERR,{0})", LanguageTagHelper.CreateLiteralTag(errorMessage));
                    break;

                // Content scan thresholds build a message only when a last value exists; otherwise
                // message stays null and no record is produced. The measured count goes in
                // thresholdAsText and the configured level in countAsText, so the message reads
                // measured value first, level second.
                case ResultCode.ContentScanMatchCountTooHighWarning:
                    if (lastValue.HasValue)
                    {
                        logTypeId = LogTypeIds.Warning;
                        // Scan thresholds reuse the definition's ValueTooHigh and ValueTooLow
                        // levels, converted to the Integer feed type because match counts are
                        // integers.
                        value = Convert.ChangeType(definition.ValueTooHighWarningLevel.Value, DataFeedDef.GetApplicableType(DataFeedDefType.Integer));
                        thresholdAsText = this.CreateSensorValueTagInteger(lastValue);
                        countAsText = this.CreateSensorValueTagInteger(SensorValueFactory.Create(DataFeedDefType.Integer, value));
                        message = string.Format("(LogCSWH,{0},{1})", thresholdAsText, countAsText);
                    }
                    break;

                case ResultCode.ContentScanMatchCountTooHighError:
                    if (lastValue.HasValue)
                    {
                        logTypeId = LogTypeIds.Error;
                        value = Convert.ChangeType(definition.ValueTooHighErrorLevel.Value, DataFeedDef.GetApplicableType(DataFeedDefType.Integer));
                        thresholdAsText = this.CreateSensorValueTagInteger(lastValue);
                        countAsText = this.CreateSensorValueTagInteger(SensorValueFactory.Create(DataFeedDefType.Integer, value));
                        message = string.Format("(LogCSEH,{0},{1})", thresholdAsText, countAsText);
                    }
                    break;

                case ResultCode.ContentScanMatchCountTooLowWarning:
                    if (lastValue.HasValue)
                    {
                        logTypeId = LogTypeIds.Warning;
                        value = Convert.ChangeType(definition.ValueTooLowWarningLevel.Value, DataFeedDef.GetApplicableType(DataFeedDefType.Integer));
                        thresholdAsText = this.CreateSensorValueTagInteger(lastValue);
                        countAsText = this.CreateSensorValueTagInteger(SensorValueFactory.Create(DataFeedDefType.Integer, value));
                        message = string.Format("(LogCSWL,{0},{1})", thresholdAsText, countAsText);
                    }
                    break;

                case ResultCode.ContentScanMatchCountTooLowError:
                    if (lastValue.HasValue)
                    {
                        logTypeId = LogTypeIds.Error;
                        value = Convert.ChangeType(definition.ValueTooLowErrorLevel.Value, DataFeedDef.GetApplicableType(DataFeedDefType.Integer));
                        thresholdAsText = this.CreateSensorValueTagInteger(lastValue);
                        countAsText = this.CreateSensorValueTagInteger(SensorValueFactory.Create(DataFeedDefType.Integer, value));
                        message = string.Format("(LogCSEL,{0},{1})", thresholdAsText, countAsText);
                    }
                    break;

                // Value thresholds convert the configured level to the definition's own value type
                // and format both the measured value and the level with the definition's display
                // settings.
                case ResultCode.ValueTooHighWarning:
                    if (lastValue.HasValue)
                    {
                        logTypeId = LogTypeIds.Warning;
                        value = Convert.ChangeType(definition.ValueTooHighWarningLevel.Value, resultValueType);
                        thresholdAsText = this.CreateSensorValueTag(definition, lastValue);
                        countAsText = this.CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, value));
                        message = string.Format("(LogWH,{0},{1})", thresholdAsText, countAsText);
                    }
                    break;

                case ResultCode.ValueTooHighError:
                    if (lastValue.HasValue)
                    {
                        logTypeId = LogTypeIds.Error;
                        value = Convert.ChangeType(definition.ValueTooHighErrorLevel.Value, resultValueType);
                        thresholdAsText = this.CreateSensorValueTag(definition, lastValue);
                        countAsText = this.CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, value));
                        message = string.Format("(LogEH,{0},{1})", thresholdAsText, countAsText);
                    }
                    break;

                case ResultCode.ValueTooLowWarning:
                    if (lastValue.HasValue)
                    {
                        logTypeId = LogTypeIds.Warning;
                        value = Convert.ChangeType(definition.ValueTooLowWarningLevel.Value, resultValueType);
                        thresholdAsText = this.CreateSensorValueTag(definition, lastValue);
                        countAsText = this.CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, value));
                        message = string.Format("(LogWL,{0},{1})", thresholdAsText, countAsText);
                    }
                    break;

                case ResultCode.ValueTooLowError:
                    if (lastValue.HasValue)
                    {
                        logTypeId = LogTypeIds.Error;
                        value = Convert.ChangeType(definition.ValueTooLowErrorLevel.Value, resultValueType);
                        thresholdAsText = this.CreateSensorValueTag(definition, lastValue);
                        countAsText = this.CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, value));
                        message = string.Format("(LogEL,{0},{1})", thresholdAsText, countAsText);
                    }
                    break;

                // Enumeration codes report only the mapped last value; there is no numeric level
                // to show.
                case ResultCode.EnumValueWarning:
                    if (lastValue.HasValue)
                    {
                        logTypeId = LogTypeIds.Warning;
                        thresholdAsText = this.CreateSensorValueTag(definition, lastValue);
                        message = string.Format("(LogENW,{0})", thresholdAsText);
                    }
                    break;

                case ResultCode.EnumValueError:
                    if (lastValue.HasValue)
                    {
                        logTypeId = LogTypeIds.Error;
                        thresholdAsText = this.CreateSensorValueTag(definition, lastValue);
                        message = string.Format("(LogENE,{0})", thresholdAsText);
                    }
                    break;

                // Any other code becomes a generic error built from the raw result code, error
                // code and message; for example codes 99 and 5 with message "denied" give the
                // literal "99-5 denied".
                default:
                    logTypeId = LogTypeIds.Error;
                    string errorMessageFull = string.Format("{0}-{1} {2}", resultCode, errorCode, errorMessage);
                    message = string.Format("(LogE,{0})", LanguageTagHelper.CreateLiteralTag(errorMessageFull));
                    break;
            }

            // Null signals to callers that nothing should be logged for this code.
            if (message != null)
            {
                LogRecord log = new LogRecord { DeviceLogTypeId = logTypeId, ResultCode = resultCode, Message = message, TimestampUtc = timestampUtc };

                return log;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a stored JSON value into a sensor value according to ResultValueOperation: Simple
        /// parses with the definition's type, Rate parses then scales, and Enumeration parses an
        /// integer and maps it to text. Any failure, including an unknown operation or rate unit,
        /// is replaced by an InvalidOperationException that names the definition and the input; the
        /// original exception is not attached.
        /// </summary>
        private SensorValue ComputeSensorValue(FileWatcherSensorDefinition definition, string sensorValueJson)
        {
            try
            {
                SensorValue result;
                switch (definition.ResultValueOperation)
                {
                    case ResultValueOperationEnum.Simple:
                        result = SensorValueFactory.Parse(definition.ResultValueType, sensorValueJson);
                        break;

                    case ResultValueOperationEnum.Rate:
                        double factor;
                        bool useMultiplication;                            
                        // The stored value is per second, so the rate unit decides whether it is
                        // multiplied; for example 2.5 per second with unit minute becomes 2.5 * 60
                        // = 150.
                        this.DetermineMultiplicationFactor(definition.RateUnit, out useMultiplication, out factor);

                        var value = SensorValueFactory.Parse(definition.ResultValueType, sensorValueJson);

                        // Units none and second need no scaling, so the parsed value is returned
                        // as-is.
                        if (useMultiplication)
                        {
                            result = value * factor;
                        }
                        else
                        {
                            result = value;
                        }
                        break;

                    case ResultValueOperationEnum.Enumeration:
                        // Enumeration values are always read as integers, whatever ResultValueType
                        // says.
                        SensorValue intValue = SensorValueFactory.Parse(DataFeedDefType.Integer, sensorValueJson);
                        if (intValue.HasValue)
                        {
                            int value2 = ((SensorValueInteger)intValue).Value;
                            // A null mapping is treated as empty before lookup; a missing input
                            // value gives SensorValueFactory.Null instead of a lookup.
                            string enumMapping = definition.EnumMapping ?? string.Empty;
                            result = SensorValueFactory.String.FromValue(EnumMappingLib.GetEnumValue(enumMapping, value2));
                        }
                        else
                        {
                            result = SensorValueFactory.Null;
                        }
                        break;

                    default:
                        throw new InvalidOperationException(string.Format("Unknown operation {0}.", definition.ResultValueOperation));
                }

                return result;
            }
            catch
            {
                throw new InvalidOperationException(string.Format("Exception occurred during ComputeSensorValue({0},{1}).", definition, sensorValueJson));
            }
        }

        /// <summary>
        /// Gives the factor that turns a per-second value into a per-unit value, plus a flag
        /// telling whether to apply it. The products are computed in int arithmetic; the largest,
        /// 365 * 24 * 3600 = 31,536,000, fits easily.
        /// </summary>
        private void DetermineMultiplicationFactor(RateUnitEnum rateUnit, out bool useMultiplication, out double factor)
        {
            switch (rateUnit)
            {
                // Internal: one per second
                case RateUnitEnum.none:
                    // none and second both leave the value unchanged, so the factor of 1 is never
                    // applied.
                    useMultiplication = false;
                    factor = 1;
                    break;

                // One per millisecond: Multiply by 0.001 (=1/1000)
                case RateUnitEnum.millisecond:
                    useMultiplication = true;
                    // Per millisecond is per second divided by 1000, so a value of 500 becomes
                    // 0.5.
                    factor = 0.001;
                    break;

                // Per second
                case RateUnitEnum.second:
                    useMultiplication = false;
                    factor = 1;
                    break;

                // Per minute: Multiply by 60
                case RateUnitEnum.minute:
                    useMultiplication = true;
                    factor = 60;
                    break;
                // Per hour: Multiply by 3600
                case RateUnitEnum.hour:
                    useMultiplication = true;
                    factor = 3600;
                    break;

                // Per day: Multiply by 86400
                case RateUnitEnum.day:
                    useMultiplication = true;
                    factor = 24 * 3600;
                    break;

                // Per month (30 days): Multiply by 2.592 * 10^6
                case RateUnitEnum.month:
                    useMultiplication = true;
                    factor = 30 * 24 * 3600;
                    break;

                // Per year (365 days): Multiply by 3.1536 * 10^7
                case RateUnitEnum.year:
                    useMultiplication = true;
                    factor = 365 * 24 * 3600;
                    break;

                // Any other rate unit throws, and ComputeSensorValue replaces that exception with
                // its own.
                default:
                    {
                        throw new InvalidOperationException(string.Format("Unknown rate unit {0}.", rateUnit));
                    }
            }
        }

        /// <summary>
        /// Formats a value with the definition's format string, unit, rate unit and adjustment
        /// factor, with spacing turned off, matching the value feed's display.
        /// </summary>
        private string CreateSensorValueTag(FileWatcherSensorDefinition definition, SensorValue sensorValue)
        {
            return LanguageTagHelper.CreateSensorValueTag(sensorValue, definition.FormatString, definition.UnitOfMeasurement, definition.RateUnit, definition.UnitAdjustmentFactor, false);
        }

        /// <summary>
        /// Formats a value as a plain N0 number with no unit, as used for match counts.
        /// </summary>
        private string CreateSensorValueTagInteger(SensorValue sensorValue)
        {
            return LanguageTagHelper.CreateSensorValueTag(sensorValue, "N0", "");
        }
        #endregion
    }
}
