/*
 * Turns the raw string values an SNMP sensor records into typed sensor values, data-feed
 * definitions, log records and log blocks for the sensor platform. Each conversion runs through
 * ComputeSensorValue, which reads the definition's ResultValueOperation to do one of three things:
 * parse the string as is, scale a rate by the factor from DetermineMultiplicationFactor, or map an
 * integer to an enumeration label. ComputeLogRecord builds log records by choosing a log type and
 * a language-tag message from the stored result code. The log-block methods serialize error
 * details and a value summary to JSON. The class declares no fields, and its only property passes
 * through a static credential count, so each call depends on its arguments alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using DeviceLogTypeEnum = Garbedor.Infra.SensorHelper.DeviceLogType;

namespace Garbedor.Infra.Sensor.SNMP
{
    /// <summary>
    /// The generic arguments fix the shapes this server handles: SNMP definitions, single-reading
    /// snapshots, aggregated SensorResult objects for device periods, and plain strings for
    /// storage-period results.
    /// </summary>
    public class SNMPSensorServer : SensorServerBase<SNMPSensorDefinition, SensorSnapshot, SensorResult, string>
    {
        #region Fields + Properties
        /// <summary>
        /// Gets the number of credential sets.  (Including the default set.)
        /// </summary>
        public int NumberOfCredentialSets {get { return SNMPSensor.NumberOfCredentialSets; }}
        #endregion

        /// <summary>
        /// No override implementation needed.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="dataFeedId"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        protected override SensorValue GetDataFeedValueForDevicePeriod(SNMPSensorDefinition definition, short dataFeedId, SensorResult result)
        {
            // A device period is represented by its average. The aggregated Avg string goes
            // through the definition's operation, so a rate or enumeration definition scales or
            // maps the average the same way it would a single reading.
            return this.ComputeSensorValue(definition, result.Avg);
        }

        /// <summary>
        /// No override implementation needed.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="dataFeedId"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        protected override SensorValue GetDataFeedValueForStoragePeriod(SNMPSensorDefinition definition, short dataFeedId, string result)
        {
            // Storage-period results arrive as the raw stored string, so no field has to be picked
            // before the conversion.
            return this.ComputeSensorValue(definition, result);
        }

        /// <summary>
        /// No override implementation needed.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="dataFeedId"></param>
        /// <param name="result"></param>
        /// <param name="periodEndTimeUtc"></param>
        /// <returns></returns>
        protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(SNMPSensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
        {
            // The last raw reading is converted first so that the emptiness test below looks at
            // the converted value (for example an enumeration label) rather than the raw string.
            var lastValue = this.ComputeSensorValue(definition, result.LastValue);

            // Returns SensorValueWithTimestamp.Null when the converted value prints as an empty
            // string or the result has no LastTime. Otherwise the value is stamped with the
            // result's LastTime, not with periodEndTimeUtc.
            return (string.IsNullOrEmpty(lastValue.ToString()) || !result.LastTime.HasValue) ? SensorValueWithTimestamp.Null : SensorValueWithTimestamp.FromSensorValue(result.LastTime, lastValue);
        }

        /// <summary>
        /// No override implementation needed.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="dataFeedId"></param>
        /// <param name="snapshot"></param>
        /// <returns></returns>
        protected override SensorValue GetDataFeedValueForSnapshot(SNMPSensorDefinition definition, short dataFeedId, SensorSnapshot snapshot)
        {
            // A snapshot holds one reading, so its LastValue is the feed value.
            return this.ComputeSensorValue(definition, snapshot.LastValue);
        }

        /// <summary>
        /// No override implementation needed.
        /// </summary>
        /// <param name="definition"></param>
        /// <returns></returns>
        protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(SNMPSensorDefinition definition)
        {
            // Each branch below adds exactly one feed with ID 0, so callers always get a
            // single-element list.
            var result = new List<DataFeedDef>();

            // Enumeration definitions get string labels from ComputeSensorValue, so the feed is
            // declared as a string with no unit, rate, scaling or format. The numeric settings in
            // the definition would not fit text values.
            if (definition.ResultValueOperation == ResultValueOperationEnum.Enumeration)
            {
                result.Add(
                    new DataFeedDef
                    {
                        DataFeedId = 0,
                        Description = definition.Description,
                        DisplayName = definition.DisplayName,

                        // Set as DataFeedDefType.String rather than using definition.ResultValueType
                        Type = DataFeedDefType.String,

                        UnitOfMeasurement = string.Empty,
                        RateUnit = RateUnitEnum.none,
                        UnitAdjustmentFactor = 0,
                        Format = string.Empty,
                        UseSpace = false
                    }
                );
            }
            else
            {
                // For every other operation the feed takes its type, unit, rate unit, adjustment
                // factor and format directly from the definition.
                result.Add(
                    new DataFeedDef
                    {
                        DataFeedId = 0,
                        Description = definition.Description,
                        DisplayName = definition.DisplayName,
                        Type = definition.ResultValueType,
                        UnitOfMeasurement = definition.UnitOfMeasurement,
                        RateUnit = definition.RateUnit,
                        UnitAdjustmentFactor = definition.UnitAdjustmentFactor,
                        Format = definition.FormatString,
                        UseSpace = false
                    }
                );
            }

            return result;
        }

        /// <summary>
        /// No override implementation needed.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="result"></param>
        /// <param name="periodEndTimeUtc"></param>
        /// <returns></returns>
        public IEnumerable<string> GetLogRecordsForResult(SNMPSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
        {
            // A missing result produces no log records rather than an exception.
            if (result == null)
            {
                return new List<string>();
            }

            // ComputeLogRecord uses the average for the LogOK message and the last value for
            // threshold and enumeration messages, so both are converted here.
            var avgLogValue = ComputeSensorValue(definition, result.Avg);
            var lastLogValue = ComputeSensorValue(definition, result.LastValue);

            var record = this.ComputeLogRecord(definition, avgLogValue, lastLogValue, result.ResultCode, result.ErrorCode, result.ErrorMessage, periodEndTimeUtc);

            // ComputeLogRecord returns null when it has nothing to log, which becomes an empty
            // list; otherwise the list holds one JSON string.
            return record != null ? new List<string> { record.ToJson() } : new List<string>();
        }

        /// <summary>
        /// No override implementation needed.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="status"></param>
        /// <param name="snapshot"></param>
        /// <param name="timestampUtc"></param>
        /// <returns></returns>
        public IEnumerable<string> GetLogRecordsForSnapshot(SNMPSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
        {
            // A snapshot has a single reading, so the same converted value serves as both the
            // average and the last value passed to ComputeLogRecord.
            var logValue = ComputeSensorValue(definition, snapshot.LastValue);

            var record = this.ComputeLogRecord(definition, logValue, logValue, snapshot.ResultCode, snapshot.ErrorCode, snapshot.ErrorMessage, timestampUtc);

            return record != null ? new List<string> { record.ToJson() } : new List<string>();
        }

        /// <summary>
        /// No override implementation needed, unless Text Log Blocks are stored.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="result"></param>
        /// <param name="periodEndUtc"></param>
        /// <param name="detailCode"></param>
        /// <param name="blobText"></param>
        /// <param name="blobBinary"></param>
        /// <returns></returns>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(SNMPSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            // Blocks are returned as name-and-JSON pairs; a null result yields an empty list.
            if (result != null)
            {
                var blocks = new List<Tuple<string, string>>();

                // An ErrorInfo block is added only for a non-zero result code, and it always comes
                // before the ValuesOverview block. A successful result therefore gives one block
                // and a failed one gives two.
                if (result.ResultCode != 0)
                {
                    var errorInfo = new ErrorInfoData
                    {
                        ResultCode = result.ResultCode,
                        ErrorCode = result.ErrorCode,
                        ErrorMessage = result.ErrorMessage
                    };

                    blocks.Add(new Tuple<string, string>("ErrorInfo", errorInfo.ToJson()));
                }

                // The summary carries the raw stored strings for average, maximum, minimum and
                // last value, not values converted by ComputeSensorValue, together with the
                // definition's formatting settings.
                var values = new ValuesOverviewData
                {
                    Type = definition.ResultValueType,
                    Count = result.Count,
                    Average = result.Avg,
                    Max = result.Max,
                    Min = result.Min,
                    LastValue = result.LastValue,
                    LastTime = result.LastTime.ToString(),
                    Format = definition.FormatString,
                    UnitAdjustmentFactor = definition.UnitAdjustmentFactor,
                    UnitOfMeasurement = definition.UnitOfMeasurement,
                    RateUnit = definition.RateUnit,
                    UseSpace = false
                };

                blocks.Add(new Tuple<string, string>("ValuesOverview", values.ToJson()));

                return blocks;
            }
            else
            {
                return new List<Tuple<string, string>>();
            }
        }

        /// <summary>
        /// No override implementation needed, unless Text Log Blocks are stored.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="status"></param>
        /// <param name="snapshot"></param>
        /// <param name="timestampUtc"></param>
        /// <param name="detailCode"></param>
        /// <param name="blobText"></param>
        /// <param name="blobBinary"></param>
        /// <returns></returns>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(SNMPSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            // Follows the same pattern as GetLogBlocksForResult, applied to a single reading.
            if (snapshot != null)
            {
                var blocks = new List<Tuple<string, string>>();

                if (snapshot.ResultCode != 0)
                {
                    var errorInfo = new ErrorInfoData
                    {
                        ResultCode = snapshot.ResultCode,
                        ErrorCode = snapshot.ErrorCode,
                        ErrorMessage = snapshot.ErrorMessage
                    };

                    blocks.Add(new Tuple<string, string>("ErrorInfo", errorInfo.ToJson()));
                }

                // With one reading the count is 1, and average, maximum and minimum all equal
                // LastValue.
                var values = new ValuesOverviewData
                {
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
                    UseSpace = false
                };

                blocks.Add(new Tuple<string, string>("ValuesOverview", values.ToJson()));

                return blocks;
            }
            else
            {
                return new List<Tuple<string, string>>();
            }
        }

        /// <summary>
        /// No override implementation needed, unless binaries are stored.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="result"></param>
        /// <param name="periodEndUtc"></param>
        /// <param name="detailCode"></param>
        /// <param name="binaryId"></param>
        /// <param name="blobText"></param>
        /// <param name="blobBinary"></param>
        /// <returns></returns>
        public Tuple<string, string, byte[]> GetBinaryForResult(SNMPSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            // This sensor produces no binaries, so every request fails with the detail code and
            // binary ID in the message.
            throw new InvalidOperationException(
                string.Format("No binary available for detail code {0} and binary ID '{1}'.",
                    detailCode,
                    binaryId
                )
            );
        }

        /// <summary>
        /// No override implementation needed, unless binaries are stored.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="status"></param>
        /// <param name="snapshot"></param>
        /// <param name="timestampUtc"></param>
        /// <param name="detailCode"></param>
        /// <param name="binaryId"></param>
        /// <param name="blobText"></param>
        /// <param name="blobBinary"></param>
        /// <returns></returns>
        public Tuple<string, string, byte[]> GetBinaryForSnapshot(SNMPSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            // Like GetBinaryForResult, every snapshot binary request throws.
            throw new InvalidOperationException(
                string.Format("No binary available for detail code {0} and binary ID '{1}'.",
                    detailCode,
                    binaryId
                )
            );
        }

        /// <summary>
        /// No override implementation needed.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="result"></param>
        /// <param name="lastValue"></param>
        /// <param name="resultCode"></param>
        /// <param name="errorCode"></param>
        /// <param name="errorMessage"></param>
        /// <param name="timestampUtc"></param>
        /// <returns></returns>
        private LogRecord ComputeLogRecord(SNMPSensorDefinition definition, SensorValue result, SensorValue lastValue, short resultCode, int errorCode, string errorMessage, DateTime timestampUtc)
        {
            // The stored short is cast to ResultCode so it can be switched on; codes without their
            // own case fall to default.
            var rCode = (ResultCode)resultCode;

            // valueType is the target for Convert.ChangeType on the threshold levels below, so the
            // threshold is turned into the same kind of value as the reading before it is tagged.
            var valueType = DataFeedDef.GetApplicableType(definition.ResultValueType);

            // These defaults only survive in cases that leave logMessage unset, and those cases
            // return null. Unknown therefore never reaches a record.
            short resultType = (short)DeviceLogTypeEnum.Unknown;
            var tag = string.Empty;
            var thresholdTag = string.Empty;
            string logMessage = null;
            object threshold = null;

            switch (rCode)
            {
                case ResultCode.OK:
                    // An OK result is logged only when the converted average has a value, and the
                    // message shows the average, not the last value.
                    if (result.HasValue)
                    {
                        resultType = (short)DeviceLogTypeEnum.LogOK;
                        tag = this.CreateSensorValueTag(definition, result);
                        logMessage = string.Format("(LogOK,{0})", tag);
                    }
                    break;

                // Each threshold case logs only when the last value exists. It converts the
                // configured level to the value type and wraps it with SensorValueFactory so it is
                // formatted like the reading. The message code then holds both tags.
                case ResultCode.ValueTooHighWarning:
                    if (lastValue.HasValue)
                    {
                        resultType = (short)DeviceLogTypeEnum.LogW;
                        threshold = Convert.ChangeType(definition.ValueTooHighWarningLevel.Value, valueType);
                        tag = this.CreateSensorValueTag(definition, lastValue);
                        thresholdTag = this.CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, threshold));
                        logMessage = string.Format("(LogWH,{0},{1})", tag, thresholdTag);
                    }
                    break;

                // The four threshold message codes differ only in their letters, which follow the
                // case: W or E for a warning or error level, H or L for too high or too low.
                case ResultCode.ValueTooHighError:
                    if (lastValue.HasValue)
                    {
                        resultType = (short)DeviceLogTypeEnum.LogE;
                        threshold = Convert.ChangeType(definition.ValueTooHighErrorLevel.Value, valueType);
                        tag = this.CreateSensorValueTag(definition, lastValue);
                        thresholdTag = this.CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, threshold));
                        logMessage = string.Format("(LogEH,{0},{1})", tag, thresholdTag);
                    }
                    break;

                case ResultCode.ValueTooLowWarning:
                    if (lastValue.HasValue)
                    {
                        resultType = (short)DeviceLogTypeEnum.LogW;
                        threshold = Convert.ChangeType(definition.ValueTooLowWarningLevel.Value, valueType);
                        tag = this.CreateSensorValueTag(definition, lastValue);
                        thresholdTag = this.CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, threshold));
                        logMessage = string.Format("(LogWL,{0},{1})", tag, thresholdTag);
                    }
                    break;

                case ResultCode.ValueTooLowError:
                    if (lastValue.HasValue)
                    {
                        resultType = (short)DeviceLogTypeEnum.LogE;
                        threshold = Convert.ChangeType(definition.ValueTooLowErrorLevel.Value, valueType);
                        tag = this.CreateSensorValueTag(definition, lastValue);
                        thresholdTag = this.CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, threshold));
                        logMessage = string.Format("(LogEL,{0},{1})", tag, thresholdTag);
                    }
                    break;

                // Enumeration cases log only the mapped value, because there is no numeric
                // threshold to show.
                case ResultCode.EnumValueWarning:
                    if (lastValue.HasValue)
                    {
                        resultType = (short)DeviceLogTypeEnum.LogW;
                        tag = this.CreateSensorValueTag(definition, lastValue);
                        logMessage = string.Format("(LogENW,{0})", tag);
                    }
                    break;

                case ResultCode.EnumValueError:
                    if (lastValue.HasValue)
                    {
                        resultType = (short)DeviceLogTypeEnum.LogE;
                        tag = this.CreateSensorValueTag(definition, lastValue);
                        logMessage = string.Format("(LogENE,{0})", tag);
                    }
                    break;

                // ObjectNotFound is logged even without any value, with the error message wrapped
                // as a literal tag.
                case ResultCode.ObjectNotFound:
                    resultType = (short)DeviceLogTypeEnum.LogE;
                    logMessage = string.Format("(LogEONF,{0})", LanguageTagHelper.CreateLiteralTag(errorMessage));
                    break;

                // Every other code, including TimeoutError, SNMPError and ErrorIgnored, is logged
                // as an error whose text joins result code, error code and message. For example,
                // result code 10410, error code 3 and message 'timeout' give '10410-3 timeout'
                // before it is wrapped in a literal tag.
                default:
                    resultType = (short)DeviceLogTypeEnum.LogE;
                    var errorString = string.Format("{0}-{1} {2}", resultCode, errorCode, errorMessage);
                    logMessage = string.Format("(LogE,{0})", LanguageTagHelper.CreateLiteralTag(errorString));
                    break;
            }

            // Only cases that built a message produce a record. OK without an average, or a
            // threshold or enumeration case without a last value, returns null.
            if (logMessage != null)
            {
                return new LogRecord
                {
                    DeviceLogTypeId = resultType,
                    ResultCode = resultCode,
                    Message = logMessage,
                    TimestampUtc = timestampUtc
                };
            }

            return null;
        }

        #region Private Methods
        /// <summary>
        /// Converts one raw stored string into a SensorValue according to the definition's
        /// ResultValueOperation; every feed value and log value in this class is produced here.
        /// </summary>
        private SensorValue ComputeSensorValue(SNMPSensorDefinition definition, string sensorValueJson)
        {
            try
            {
                SensorValue result;
                switch (definition.ResultValueOperation)
                {
                    case ResultValueOperationEnum.Simple:
                    case ResultValueOperationEnum.Percentage:
                        // Simple and Percentage values are parsed as the definition's result type
                        // and left unchanged.
                        result = SensorValueFactory.Parse(definition.ResultValueType, sensorValueJson);
                        break;

                    case ResultValueOperationEnum.Rate:
                        double factor;
                        bool useMultiplication;
                        // Rates are scaled by a factor chosen from the rate unit. With RateUnit
                        // minute, a parsed value of 2 becomes 2 * 60 = 120, while none and second
                        // leave the value as parsed.
                        this.DetermineMultiplicationFactor(definition.RateUnit, out useMultiplication, out factor);

                        var value = SensorValueFactory.Parse(definition.ResultValueType, sensorValueJson);
                        result = useMultiplication ? value * factor : value;
                        break;

                    case ResultValueOperationEnum.Enumeration:
                        // Enumeration values are always parsed as integers, whatever
                        // ResultValueType says, and then mapped to a string label using the
                        // definition's mapping text, or an empty mapping when that is null. A
                        // reading without a value stays SensorValueFactory.Null.
                        SensorValue intValue = SensorValueFactory.Parse(DataFeedDefType.Integer, sensorValueJson);
                        result = intValue.HasValue
                            ? SensorValueFactory.String.FromValue(EnumMappingLib.GetEnumValue(definition.EnumMapping ?? string.Empty, ((SensorValueInteger)intValue).Value))
                            : SensorValueFactory.Null;
                        break;

                    default:
                        // An operation with no branch here throws, and the catch below replaces
                        // this with its generic message.
                        throw new InvalidOperationException(string.Format("Unknown operation {0}.", definition.ResultValueOperation));
                }

                return result;
            }
            catch
            {
                // Any exception from parsing, scaling, mapping or an unknown operation is replaced
                // by an InvalidOperationException whose message names the definition and the raw
                // string.
                throw new InvalidOperationException(string.Format("Exception occurred during ComputeSensorValue({0},{1}).", definition, sensorValueJson));
            }
        }

        /// <summary>
        /// Calculates a multiplication factor which is used in interpreting between storage storage values and 
        /// values that are communicated to the Garbedor system.
        /// </summary>
        /// <param name="rateUnit">The rate unit to be used.</param>
        /// <param name="useMultiplication">If set to true, the result of this calculation should be multiplied by the factor.
        /// If set to false, the result of this calculation should be divided by the factor.</param>
        /// <param name="factor">The calculated factor.</param>
        private void DetermineMultiplicationFactor(RateUnitEnum rateUnit, out bool useMultiplication, out double factor)
        {
            // Each factor is a number of seconds per unit, used as a multiplier. Millisecond is
            // 0.001, minute 60, hour 3600 and day 86400; a month is counted as 30 days (2592000)
            // and a year as 365 days (31536000).
            switch (rateUnit)
            {
                // none and second both return factor 1 without multiplication, so
                // ComputeSensorValue leaves the value as parsed.
                case RateUnitEnum.none:
                    useMultiplication = false;
                    factor = 1;
                    break;

                case RateUnitEnum.millisecond:
                    useMultiplication = true;
                    // Casting to double forces floating-point division; integer 1 / 1000 would
                    // give 0 and turn every millisecond rate into zero.
                    factor = 1 / (double)1000;
                    break;

                case RateUnitEnum.second:
                    useMultiplication = false;
                    factor = 1;
                    break;

                case RateUnitEnum.minute:
                    useMultiplication = true;
                    factor = 60;
                    break;

                case RateUnitEnum.hour:
                    useMultiplication = true;
                    factor = 60 * 60;
                    break;

                case RateUnitEnum.day:
                    useMultiplication = true;
                    factor = 60 * 60 * 24;
                    break;

                case RateUnitEnum.month:
                    useMultiplication = true;
                    factor = 60 * 60 * 24 * 30;
                    break;

                case RateUnitEnum.year:
                    useMultiplication = true;
                    factor = 60 * 60 * 24 * 365;
                    break;

                default:
                    // An unlisted rate unit throws; inside ComputeSensorValue this surfaces as the
                    // wrapped InvalidOperationException.
                    throw new InvalidOperationException(string.Format("Unknown rate unit {0}.", rateUnit));
            }
        }

        /// <summary>
        /// Applies one set of formatting settings from the definition to both reading and threshold
        /// tags, so the values in a message are formatted alike.
        /// </summary>
        private string CreateSensorValueTag(SNMPSensorDefinition definition, SensorValue sensorValue)
        {
            return LanguageTagHelper.CreateSensorValueTag(sensorValue, definition.FormatString, definition.UnitOfMeasurement, definition.RateUnit, definition.UnitAdjustmentFactor, true);
        }
        #endregion
    }
}
