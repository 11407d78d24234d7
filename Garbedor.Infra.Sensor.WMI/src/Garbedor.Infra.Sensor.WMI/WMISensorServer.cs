/*
 * Turns raw WMI sensor output into data feed values, log records and log blocks for the
 * SensorServerBase framework. Readings arrive as JSON strings: SensorResult.Avg and LastValue,
 * SensorSnapshot.LastValue, or the bare string of a storage period. Each path sends them through
 * ComputeSensorValue, which parses them with the definition's ResultValueType. The sensor
 * publishes exactly one data feed, id 0, and no override reads its dataFeedId argument.
 * ComputeLogRecord casts the numeric result code to the local ResultCode enum and maps it to a
 * device log type and a bracketed message token; non-OK results also yield an ErrorInfo log block
 * that carries the raw codes.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.WMI
{
    public class WMISensorServer : SensorServerBase<WMISensorDefinition, SensorSnapshot, SensorResult, string>
    {
        /// <summary>
        /// The templates are tokens, not prose: each is "(LogXX" followed by comma-separated
        /// arguments, which are value or literal tags from LanguageTagHelper. Templates with two
        /// placeholders take the reading first and the crossed level second.
        /// </summary>
        private const string LOGOK = "(LogOK,{0})";
        private const string LOGWH = "(LogWH,{0},{1})";
        private const string LOGEH = "(LogEH,{0},{1})";
        private const string LOGWL = "(LogWL,{0},{1})";
        private const string LOGEL = "(LogEL,{0},{1})";
        private const string LOGEA = "(LogEA)";
        private const string LOGEQ = "(LogEQ,{0})";
        private const string LOGER = "(LogER)";
        private const string LOGEN = "(LogEN)";
        private const string LOGEP = "(LogEP,{0})";
        private const string LOGEM = "(LogEM,{0})";
        private const string LOGE = "(LogE,{0})";

        /// <summary>
        /// Reads WMISensor's static count on every access and stores nothing, so it always returns
        /// the current value.
        /// </summary>
        public int NumberOfCredentialSets
        {
            get { return WMISensor.NumberOfCredentialSets; }
        }

        /// <summary>
        /// The device-period value is the parsed average; a blank Avg gives
        /// SensorValueFactory.Null.
        /// </summary>
        protected override SensorValue GetDataFeedValueForDevicePeriod(WMISensorDefinition definition, short dataFeedId, SensorResult result)
        {
            return ComputeSensorValue(definition, result.Avg);
        }

        protected override SensorValue GetDataFeedValueForStoragePeriod(WMISensorDefinition definition, short dataFeedId, string result)
        {
            return ComputeSensorValue(definition, result);
        }

        /// <summary>
        /// Uses the last reading rather than the average, and yields a timestamped value only when
        /// both the reading and LastTime are present.
        /// </summary>
        protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(WMISensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
        {
            SensorValue value = ComputeSensorValue(definition, result.LastValue);

            // The check uses the value's string form, so a parsed value whose ToString is empty is
            // treated as missing, and SensorValueWithTimestamp.Null is returned.
            if (String.IsNullOrEmpty(value.ToString()) || !result.LastTime.HasValue)
            {
                return SensorValueWithTimestamp.Null;
            }
            else
            {
                return SensorValueWithTimestamp.FromSensorValue(result.LastTime, value);
            }
        }

        protected override SensorValue GetDataFeedValueForSnapshot(WMISensorDefinition definition, short dataFeedId, SensorSnapshot snapshot)
        {
            return ComputeSensorValue(definition, snapshot.LastValue);
        }

        /// <summary>
        /// A one-element list: the feed id is fixed at 0, and every presentation field is copied
        /// straight from the definition.
        /// </summary>
        protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(WMISensorDefinition definition)
        {
            return new List<DataFeedDef>
            {
                new DataFeedDef
                {
                    DataFeedId = (short) 0,
                    Description = definition.Description,
                    DisplayName =  definition.DisplayName,
                    Type = definition.ResultValueType,
                    Format = definition.FormatString,
                    UnitOfMeasurement = definition.UnitOfMeasurement,
                    RateUnit = definition.RateUnit,
                    UnitAdjustmentFactor = definition.UnitAdjustmentFactor,
                    UseSpace = false
                }
            };
        }

        /// <summary>
        /// A null result gives an empty list, not null. Otherwise both the average and the last
        /// value are parsed: the OK message shows the average, while threshold messages show the
        /// last value. At most one JSON record is returned.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForResult(WMISensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
        {
            if (result == null)
            {
                return new List<string>();
            }

            SensorValue avgValue = ComputeSensorValue(definition, result.Avg);
            SensorValue lastValue = ComputeSensorValue(definition, result.LastValue);
            LogRecord log = ComputeLogRecord(definition, avgValue, lastValue, result.ResultCode, result.ErrorCode, result.ErrorMessage, periodEndTimeUtc);

            if (log != null)
            {
                return new List<string>() { log.ToJson() };
            }

            return new List<string>();
        }

        public IEnumerable<string> GetLogRecordsForSnapshot(WMISensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
        {
            // A snapshot holds a single reading, so the same parsed value is passed both as the
            // result and as the last value.
            SensorValue value = ComputeSensorValue(definition, snapshot.LastValue);
            LogRecord log = ComputeLogRecord(definition, value, value, snapshot.ResultCode, snapshot.ErrorCode, snapshot.ErrorMessage, timestampUtc);

            if (log != null)
            {
                return new List<string>() { log.ToJson() };
            }

            return new List<string>();
        }

        /// <summary>
        /// devicelogTypeId starts at 3 and typedMessage at null. Every branch that sets a message
        /// also sets the type to 0 (OK), 1 (warning) or 2 (error), so 3 never appears in a returned
        /// record. The OK code and the threshold codes leave the message null when their value is
        /// missing, and the method then returns null, which both callers turn into an empty list.
        /// </summary>
        private LogRecord ComputeLogRecord(WMISensorDefinition definition, SensorValue result, SensorValue lastValue, short resultCode, int errorCode, string errorMessage, DateTime timestampUtc)
        {
            ResultCode sensorResultCode = (ResultCode) resultCode;
            // The CLR type matching ResultValueType; the threshold branches convert the configured
            // double level to it before formatting.
            var sensorValueType = DataFeedDef.GetApplicableType(definition.ResultValueType);
            short devicelogTypeId = 3;
            string sensorValueString = String.Empty;
            string warningLevelString = String.Empty;
            string typedMessage = null;
            object typedValue = null;

            switch (sensorResultCode)
            {
                case ResultCode.OK:

                    if (result.HasValue)
                    {
                        devicelogTypeId = 0;
                        sensorValueString = CreateSensorValueTag(definition, result);
                        typedMessage = String.Format(LOGOK, sensorValueString);
                    }

                    break;

                // Worked trace: ValueTooHighWarning with a last value of 95 and
                // ValueTooHighWarningLevel 90 gives type 1 and the message (LogWH,tag of 95,tag of
                // 90). Both tags are formatted with the definition's format, unit, rate unit and
                // adjustment factor.
                case ResultCode.ValueTooHighWarning:

                    if (lastValue.HasValue)
                    {
                        devicelogTypeId = 1;
                        typedValue = Convert.ChangeType(definition.ValueTooHighWarningLevel, sensorValueType);
                        sensorValueString = CreateSensorValueTag(definition, lastValue);
                        // The level is rebuilt as a SensorValue of ResultValueType, so it is
                        // formatted exactly like the reading it is compared with.
                        warningLevelString = CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, typedValue));
                        typedMessage = String.Format(LOGWH, sensorValueString, warningLevelString);
                    }

                    break;

                case ResultCode.ValueTooHighError:

                    if (lastValue.HasValue)
                    {
                        devicelogTypeId = 2;
                        typedValue = Convert.ChangeType(definition.ValueTooHighErrorLevel, sensorValueType);
                        sensorValueString = CreateSensorValueTag(definition, lastValue);
                        warningLevelString = CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, typedValue));
                        typedMessage = String.Format(LOGEH, sensorValueString, warningLevelString);
                    }

                    break;

                case ResultCode.ValueTooLowWarning:

                    if (lastValue.HasValue)
                    {
                        devicelogTypeId = 1;
                        typedValue = Convert.ChangeType(definition.ValueTooLowWarningLevel, sensorValueType);
                        sensorValueString = CreateSensorValueTag(definition, lastValue);
                        warningLevelString = CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, typedValue));
                        typedMessage = String.Format(LOGWL, sensorValueString, warningLevelString);
                    }

                    break;

                case ResultCode.ValueTooLowError:

                    if (lastValue.HasValue)
                    {
                        devicelogTypeId = 2;
                        typedValue = Convert.ChangeType(definition.ValueTooLowErrorLevel, sensorValueType);
                        sensorValueString = CreateSensorValueTag(definition, lastValue);
                        warningLevelString = CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, typedValue));
                        typedMessage = String.Format(LOGEL, sensorValueString, warningLevelString);
                    }

                    break;

                // Access denied, no query results and not enough values for a percent carry no
                // argument; each is a fixed error token of type 2.
                case ResultCode.AccessDeniedError:

                    devicelogTypeId = 2;
                    typedMessage = String.Format(LOGEA);

                    break;

                case ResultCode.WMIQueryError:

                    devicelogTypeId = 2;
                    // The query-error and type-error messages quote the error message that came
                    // with the result, while property-not-found quotes the configured
                    // WMIValueProperty; the literal tags keep this text as text, not as a value.
                    typedMessage = String.Format(LOGEQ, LanguageTagHelper.CreateLiteralTag(errorMessage));

                    break;

                case ResultCode.WMIQueryNoResults:

                    devicelogTypeId = 2;
                    typedMessage = String.Format(LOGER);

                    break;

                case ResultCode.PercentQueryNotEnoughValues:

                    devicelogTypeId = 2;
                    typedMessage = String.Format(LOGEN);

                    break;

                case ResultCode.ValuePropertyNotFound:

                    devicelogTypeId = 2;
                    typedMessage = String.Format(LOGEP, LanguageTagHelper.CreateLiteralTag(definition.WMIValueProperty));

                    break;

                case ResultCode.ValuePropertyTypeIncompatible:

                    devicelogTypeId = 2;
                    typedMessage = String.Format(LOGEM, LanguageTagHelper.CreateLiteralTag(errorMessage));

                    break;

                // Handles every code without its own case, including UnknownError, ErrorIgnored
                // and any number outside the enum. For example, result code 10509, error code 5
                // and the message "timeout" produce "10509-5 timeout", wrapped in a literal tag
                // inside LogE.
                default:

                    devicelogTypeId = 2;
                    var defaultMessage = String.Format("{0}-{1} {2}", resultCode, errorCode, errorMessage);
                    typedMessage = String.Format(LOGE, LanguageTagHelper.CreateLiteralTag(defaultMessage));

                    break;
            }

            // Only a branch that built a message produces a record; the record keeps the raw short
            // result code next to the derived log type.
            if (typedMessage != null)
            {
                return new LogRecord
                {
                    DeviceLogTypeId = devicelogTypeId,
                    ResultCode = resultCode,
                    Message = typedMessage,
                    TimestampUtc = timestampUtc
                };
            }

            return null;
        }

        private static string CreateSensorValueTag(WMISensorDefinition definition, SensorValue sensorValue)
        {
            // Shared by readings and levels, so both render with the same format string, unit,
            // rate unit and adjustment factor; the trailing true flag is passed unchanged.
            return LanguageTagHelper.CreateSensorValueTag(sensorValue, definition.FormatString, definition.UnitOfMeasurement, definition.RateUnit, definition.UnitAdjustmentFactor, true);
        }

        /// <summary>
        /// A null result or an OK result gives an empty list. Any other code gives one "ErrorInfo"
        /// block whose JSON holds the result code, error code and error message exactly as
        /// received.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(WMISensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (result != null)
            {
                var logBlocks = new List<Tuple<string, string>>();

                if (result.ResultCode != (short)ResultCode.OK)
                {
                    // raw result
                    var errorInfoData = new ErrorInfoData
                    {
                        ResultCode = result.ResultCode,
                        ErrorCode = result.ErrorCode,
                        ErrorMessage = result.ErrorMessage
                    };

                    logBlocks.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
                }

                return logBlocks;
            }

            return new List<Tuple<string, string>>();
        }

        /// <summary>
        /// Applies the same rules as GetLogBlocksForResult to a snapshot: a null or OK snapshot
        /// gives an empty list, any other code gives one ErrorInfo block.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(WMISensorDefinition Definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (snapshot != null)
            {
                var logBlocks = new List<Tuple<string, string>>();

                if (snapshot.ResultCode != (short)ResultCode.OK)
                {
                    // raw result
                    var errorInfoData = new ErrorInfoData
                    {
                        ResultCode = snapshot.ResultCode,
                        ErrorCode = snapshot.ErrorCode,
                        ErrorMessage = snapshot.ErrorMessage
                    };

                    logBlocks.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
                }

                return logBlocks;
            }

            return new List<Tuple<string, string>>();
        }

        public Tuple<string, string, byte[]> GetBinaryForResult(WMISensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            // Always throws, because this sensor offers no binaries. The exception message names
            // the detail code and binary id that were requested.
            throw new InvalidOperationException($"No binary available for detail code {detailCode} and binary ID '{binaryId}'.");
        }

        public Tuple<string, string, byte[]> GetBinaryForSnapshot(WMISensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException($"No binary available for detail code {detailCode} and binary ID '{binaryId}'.");
        }

        /// <summary>
        /// A null, empty or whitespace-only string counts as no reading and returns
        /// SensorValueFactory.Null before any parsing. Otherwise the string is parsed as the
        /// definition's ResultValueType, so changing that type changes how every stored value is
        /// read back.
        /// </summary>
        private SensorValue ComputeSensorValue(WMISensorDefinition definition, string sensorValueJson)
        {
            if (String.IsNullOrWhiteSpace(sensorValueJson) == true)
            {
                return SensorValueFactory.Null;
            }

            return SensorValueFactory.Parse(definition.ResultValueType, sensorValueJson);
        }
    }

    /// <summary>
    /// Result codes travel as short and are cast both ways, so every value must stay within short's
    /// range; the largest, 10523, does. 0 is success, 10501 to 10510 are named after access, query
    /// and property failures, and 10520 to 10523 are threshold crossings.
    /// </summary>
    enum ResultCode
    {
        OK = 0,
        AccessDeniedError = 10501,
        WMIQueryError = 10502,
        WMIQueryNoResults = 10503,
        ValuePropertyNotFound = 10504,
        ValuePropertyTypeIncompatible = 10505,
        PercentQueryNotEnoughValues = 10506,
        UnknownError = 10509,
        ErrorIgnored = 10510,
        ValueTooLowError = 10520,
        ValueTooHighError = 10521,
        ValueTooLowWarning = 10522,
        ValueTooHighWarning = 10523
    }
}
