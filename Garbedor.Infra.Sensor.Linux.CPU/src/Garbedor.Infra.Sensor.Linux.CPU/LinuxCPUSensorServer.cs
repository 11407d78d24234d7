/*
 * Converts the CPU sensor's period results and snapshots into a single float data feed, log
 * records and JSON detail blocks. Feed 0 is the only feed, and any other id throws
 * ArgumentException. Log records map the stored result code to a log type and a message token,
 * taking threshold values from the definition. Detail blocks add an error-info entry when the
 * result code isn't OK, followed in every case by an overview. Requests for binaries always throw.
 */
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using System.Linq;
using System.Collections.Generic;
using System;

namespace Garbedor.Infra.Sensor.Linux.CPU
{
    /// <summary>
    /// The float period type matches the sensor's storage result, the plain average of samples.
    /// </summary>
    public class LinuxCPUSensorServer : SensorServerBase<LinuxCPUSensorDefinition, SensorSnapshot, SensorResult, float>
    {
        /// <summary>
        /// One credential set, which the sensor reads as the first entry of its credentials.
        /// </summary>
        public int NumberOfCredentialSets
        {
           get { return 1; }
        }

        /// <summary>
        /// Feed 0 reports the period average, which is null when the period had no samples.
        /// </summary>
        protected override SensorValue GetDataFeedValueForDevicePeriod(LinuxCPUSensorDefinition definition, short dataFeedId, SensorResult result)
        {
            if (dataFeedId == 0)
            {
                return SensorValueFactory.Float.FromValue(result.Avg);
            }

            throw new ArgumentException(string.Format("Unkown dataFeedId {0}", dataFeedId));
        }

        /// <summary>
        /// A storage period already holds one averaged float, which is passed through as is.
        /// </summary>
        protected override SensorValue GetDataFeedValueForStoragePeriod(LinuxCPUSensorDefinition definition, short dataFeedId, float result)
        {
            if (dataFeedId == 0)
            {
                return SensorValueFactory.Float.FromValue(result);
            }

            throw new ArgumentException(string.Format("Unkown dataFeedId {0}", dataFeedId));
        }

        /// <summary>
        /// Pairs the last sample's value with that sample's own timestamp, not with
        /// periodEndTimeUtc.
        /// </summary>
        protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(LinuxCPUSensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
        {
            if (dataFeedId == 0)
            {
                return SensorValueWithTimestamp.Float(result.LastTime, result.LastValue);
            }

            throw new ArgumentException(string.Format("Unkown dataFeedId {0}", dataFeedId));
        }

        /// <summary>
        /// A snapshot reports the newest sample's value, or null if there was none.
        /// </summary>
        protected override SensorValue GetDataFeedValueForSnapshot(LinuxCPUSensorDefinition defininition, short dataFeedId, SensorSnapshot snapshot)
        {
            if (dataFeedId == 0)
            {
                return SensorValueFactory.Float.FromValue(snapshot.Value);
            }

            throw new ArgumentException(string.Format("Unkown dataFeedId {0}", dataFeedId));
        }

        /// <summary>
        /// Declares the only feed: id 0, a float in percent shown with the format "0", so no
        /// decimals are displayed.
        /// </summary>
        protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(LinuxCPUSensorDefinition definition)
        {
            return new List<DataFeedDef>()
            {
                new DataFeedDef()
                {
                    DataFeedId = 0,
                    Description = "CPU load",
                    DisplayName = "CPU load",
                    Type = DataFeedDefType.Float,
                    UnitOfMeasurement = "%",
                    Format = "0",
                    RateUnit = RateUnitEnum.none,
                    UnitAdjustmentFactor = 0,
                    UseSpace = false
                }
            };
        }

        /// <summary>
        /// Produces at most one JSON log record, built from the period average and the stored
        /// status; a null result or a missing record gives an empty list.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForResult(LinuxCPUSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
        {
            if (result == null)
            {
                return new List<string>();
            }

            LogRecord record = ComputeLogRecord(definition, deviceAddress, ComputeSensorValue(result.Avg), result.ResultCode, result.ErrorCode, result.ErrorMessage, periodEndTimeUtc);

            if (record != null)
            {
                return new List<string>() { record.ToJson() };
            }
            else
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Works the same way as the period variant, but uses the snapshot's latest value and the
        /// caller's timestamp.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForSnapshot(LinuxCPUSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
        {
            if (snapshot == null)
            {
                return new List<string>();
            }

            LogRecord record = ComputeLogRecord(definition, deviceAddress, ComputeSensorValue(snapshot.Value), snapshot.ResultCode, snapshot.ErrorCode, snapshot.ErrorMessage, timestampUtc);

            if (record != null)
            {
                return new List<string>() { record.ToJson() };
            }
            else
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Maps a result code to a log type and a message token with tagged arguments. Returns null
        /// when the definition is null or no message was built.
        /// </summary>
        private LogRecord ComputeLogRecord(LinuxCPUSensorDefinition definition,  string deviceAddress, SensorValue cpuLoadPercent, short resultCode, int errorCode, string errorMessage, DateTime timestampUtc)
        {
            if (definition == null)
            {
                return null;
            }
            
            short deviceLogTypeId = LogRecord.LOG_UNKNOWN;
            string message = null;

            ResultCode rc = (ResultCode)resultCode;

            string sv_cpuLoadPercent = string.Empty;
            string sv_cpuLoadThreshold = string.Empty;

            switch (rc)
            {
                // OK is logged only when a value is present; an OK period without samples builds
                // no message and so no record.
                case ResultCode.OK:
                    if (cpuLoadPercent.HasValue)
                    {
                        deviceLogTypeId = LogRecord.LOG_SUCCEEDED;
                        sv_cpuLoadPercent = LanguageTagHelper.CreateSensorValueTag(cpuLoadPercent, "0", "%", RateUnitEnum.none, 0, false);
                        message = string.Format("(LogOK,{0})", sv_cpuLoadPercent);
                    }
                    break;
                // The threshold shown is read from the definition passed in when the log is built.
                case ResultCode.CPUTooHighWarning:
                    if (cpuLoadPercent.HasValue)
                    {
                        deviceLogTypeId = LogRecord.LOG_WARNING;
                        sv_cpuLoadPercent = LanguageTagHelper.CreateSensorValueTag(cpuLoadPercent, "0", "%", RateUnitEnum.none, 0, false);
                        sv_cpuLoadThreshold = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.CPUWarningLevel), "0", "%", RateUnitEnum.none, 0, false);
                        message = string.Format("(LOGW1,{0},{1})", sv_cpuLoadPercent, sv_cpuLoadThreshold);
                    }
                    break;
                // Follows the warning case, using the error level and the error log type.
                case ResultCode.CPUTooHighError:
                    if (cpuLoadPercent.HasValue)
                    {
                        deviceLogTypeId = LogRecord.LOG_ERROR;
                        sv_cpuLoadPercent = LanguageTagHelper.CreateSensorValueTag(cpuLoadPercent, "0", "%", RateUnitEnum.none, 0, false);
                        sv_cpuLoadThreshold = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.CPUErrorLevel), "0", "%", RateUnitEnum.none, 0, false);
                        message = string.Format("(LOGE1,{0},{1})", sv_cpuLoadPercent, sv_cpuLoadThreshold);
                    }
                    break;
                // Connection failures log the device address; the hostname lookup case also logs
                // the command's error code.
                case ResultCode.InvalidHost:
                    deviceLogTypeId = LogRecord.LOG_ERROR;
                    message = string.Format("(LOGEI,{0})", LanguageTagHelper.CreateLiteralTag(deviceAddress));
                    break;
                case ResultCode.HostnameLookupError:
                    deviceLogTypeId = LogRecord.LOG_ERROR;
                    message = string.Format("(LOGED,{0},{1})", LanguageTagHelper.CreateLiteralTag(deviceAddress), LanguageTagHelper.CreateLiteralTag(errorCode));
                    break;
                case ResultCode.TimeoutError:
                    deviceLogTypeId = LogRecord.LOG_ERROR;
                    message = string.Format("(LOGET,{0})", LanguageTagHelper.CreateLiteralTag(deviceAddress));
                    break;
                // The error code separates the sensor's empty-result cases: 1 when /proc/stat gave
                // fewer than two lines, and 0 for blank output or a missing work-count baseline.
                case ResultCode.UnexpectedEmptyResult:
                    deviceLogTypeId = LogRecord.LOG_ERROR;
                    message = string.Format("(LOGEE,{0})", LanguageTagHelper.CreateLiteralTag(errorCode));
                    break;
                // Ignored errors keep all their details but are logged with the unknown type
                // instead of the error type.
                case ResultCode.ErrorIgnored:
                    deviceLogTypeId = LogRecord.LOG_UNKNOWN;
                    message = string.Format("(LOGU,{0},{1},{2},{3})", LanguageTagHelper.CreateLiteralTag(deviceAddress), LanguageTagHelper.CreateLiteralTag(resultCode), LanguageTagHelper.CreateLiteralTag(errorMessage),LanguageTagHelper.CreateLiteralTag(errorCode));
                    break;
                // Any other code, UnknownError included, is logged as an error with the same
                // details as the ignored case.
                default:
                    deviceLogTypeId = LogRecord.LOG_ERROR;
                    message = string.Format("(LOGU,{0},{1},{2},{3})", LanguageTagHelper.CreateLiteralTag(deviceAddress), LanguageTagHelper.CreateLiteralTag(resultCode), LanguageTagHelper.CreateLiteralTag(errorMessage), LanguageTagHelper.CreateLiteralTag(errorCode));
                    break;
            }

            // A message is missing only in the OK and CPU threshold cases without a value; those
            // cases return no record.
            if (!string.IsNullOrWhiteSpace(message))
            {
                var logRecord = new LogRecord()
                {
                    DeviceLogTypeId = deviceLogTypeId,
                    ResultCode = resultCode,
                    Message = message,
                    TimestampUtc = timestampUtc
                };

                return logRecord;
            }

            return null;
        }

        /// <summary>
        /// Returns JSON blocks keyed by type id: an error-info block first when the result code
        /// isn't OK, then the overview in every case. A null result gives an empty list.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(LinuxCPUSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (result != null)
            {
                List<Tuple<string, string>> tuples = new List<Tuple<string, string>>();

                if (result.ResultCode != (short)ResultCode.OK)
                {
                    var sensorError = new ErrorInfoData()
                    {
                        ResultCode = result.ResultCode,
                        ErrorCode = result.ErrorCode,
                        ErrorMessage = result.ErrorMessage
                    };

                    tuples.Add(new Tuple<string, string>(ErrorInfoData.TYPE_ID, sensorError.ToJson()));
                }
                // The overview carries the period statistics and combines the configured address
                // with the resolved one for display.
                var overview = new LinuxCPUOverviewData()
                {
                    IPAddressResolved = Utils.GetFriendlyIPDetails(deviceAddress, result.IPAddressResolved),
                    CPULastValue = result.LastValue,
                    CPUAverage = result.Avg,
                    CPUMin = result.Min,
                    CPUMax = result.Max,
                    Count = result.Count,
                    LastTime = result.LastTime.ToString()
                };
                tuples.Add(new Tuple<string, string>(LinuxCPUOverviewData.TYPE_ID, overview.ToJson()));
                return tuples;
            }

            return new List<Tuple<string, string>>();
        }

        /// <summary>
        /// Snapshot blocks follow the same order, but the overview has only the latest value, null
        /// statistics, Count 1 and the caller's timestamp.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(LinuxCPUSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (snapshot != null)
            {
                List<Tuple<string, string>> tuples = new List<Tuple<string, string>>();
                if (snapshot.ResultCode != (short)ResultCode.OK)
                {
                    var error = new ErrorInfoData()
                    {
                        ResultCode = snapshot.ResultCode,
                        ErrorCode = snapshot.ErrorCode,
                        ErrorMessage = snapshot.ErrorMessage
                    };

                    tuples.Add(new Tuple<string, string>(ErrorInfoData.TYPE_ID, error.ToJson()));
                }
                var overview = new LinuxCPUOverviewData()
                {
                    IPAddressResolved = Utils.GetFriendlyIPDetails(deviceAddress, snapshot.IPAddressResolved),
                    CPULastValue = snapshot.Value,
                    CPUAverage = null,
                    CPUMin = null,
                    CPUMax = null,
                    Count = 1,
                    LastTime = timestampUtc.ToString()
                };
                tuples.Add(new Tuple<string, string>(LinuxCPUOverviewData.TYPE_ID, overview.ToJson()));
                return tuples;
            }

            return new List<Tuple<string, string>>();
        }

        public Tuple<string, string, byte[]> GetBinaryForResult(LinuxCPUSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            // This sensor has no binaries, so every request throws with the detail code and binary
            // id.
            throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        public Tuple<string, string, byte[]> GetBinaryForSnapshot(LinuxCPUSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        /// <summary>
        /// Wraps a nullable reading and maps null to SensorValueFactory.Null, so the log code
        /// receives a SensorValue in either case.
        /// </summary>
        private SensorValue ComputeSensorValue(float? value)
        {
            if (!value.HasValue)
            {
                return SensorValueFactory.Null;
            }

            return SensorValueFactory.Float.FromValue(value);
        }
    }
}
