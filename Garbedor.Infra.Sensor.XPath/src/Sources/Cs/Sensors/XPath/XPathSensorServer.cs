/*
 * Server-side counterpart that turns the string values reported by XPathSensor into typed
 * SensorValues, feed data, log records and log blocks. Every value path goes through
 * ComputeSensorValue, which parses according to the definition's ResultValueType and rethrows any
 * failure as InvalidOperationException. Log records come from ComputeLogRecord, which maps the
 * stored ResultCode to a message tag and a log type. A result passes its average and its last
 * value, while a snapshot passes its one value twice. Log blocks carry an ErrorInfo entry only
 * when the code is not OK, and no binaries exist.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.XPath
{
    // Implements the server-side aspects of the sensor
    public class XPathSensorServer : SensorServerBase<XPathSensorDefinition, SensorSnapshot, SensorResult, string>
    {
        /// <summary>
        /// Reads the agent's count so that server and agent always report the same number.
        /// </summary>
        public int NumberOfCredentialSets => XPathSensor.NumberOfCredentialSets;

        /// <summary>
        /// The feed value for a device period is the period average.
        /// </summary>
        protected override SensorValue GetDataFeedValueForDevicePeriod(XPathSensorDefinition definition, short dataFeedId, SensorResult result)
        {
            return ComputeSensorValue(definition, result.Avg);
        }

        /// <summary>
        /// A storage-period result already holds the average string, so it is parsed directly.
        /// </summary>
        protected override SensorValue GetDataFeedValueForStoragePeriod(XPathSensorDefinition definition, short dataFeedId, string result)
        {
            return ComputeSensorValue(definition, result);
        }

        /// <summary>
        /// Returns SensorValueWithTimestamp.Null when the parsed last value renders as an empty
        /// string or LastTime has no value; otherwise the value is stamped with the sample time
        /// held in LastTime.
        /// </summary>
        protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(XPathSensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
        {
            var value = ComputeSensorValue(definition, result.LastValue);
            SensorValueWithTimestamp returnValue;

            if (string.IsNullOrEmpty(value.ToString()) || !result.LastTime.HasValue)
            {
                returnValue = SensorValueWithTimestamp.Null;
            }
            else
            {
                returnValue = SensorValueWithTimestamp.FromSensorValue(result.LastTime, value);
            }

            return returnValue;
        }

        /// <summary>
        /// A snapshot's feed value is its last reported value.
        /// </summary>
        protected override SensorValue GetDataFeedValueForSnapshot(XPathSensorDefinition definition, short dataFeedId, SensorSnapshot snapshot)
        {
            return ComputeSensorValue(definition, snapshot.LastValue);
        }

        // Returns a description of the data feeds provided by the sensor for the given definition
        protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(XPathSensorDefinition definition)
        {
            return new List<DataFeedDef>
            {
                new DataFeedDef
                {
                    // The only feed, with id 0; DisplayName serves as both its description and its
                    // display name.
                    DataFeedId = 0,
                    Description = definition.DisplayName,
                    DisplayName = definition.DisplayName,
                    Type = definition.ResultValueType,
                    Format = definition.FormatString,
                    UnitOfMeasurement = definition.UnitOfMeasurement,
                    RateUnit = definition.RateUnit,
                    UnitAdjustmentFactor = definition.UnitAdjustmentFactor
                }
            };
        }

        /// <summary>
        /// A null result yields no records; otherwise there is at most one JSON record, and none
        /// when ComputeLogRecord finds nothing to report.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForResult(XPathSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
        {
            if (result == null)
            {
                return new List<string>();
            }

            // Both parses throw InvalidOperationException if a stored string cannot be read as the
            // result type.
            var avg = ComputeSensorValue(definition, result.Avg);
            var lastValue = ComputeSensorValue(definition, result.LastValue);

            LogRecord logRecord = ComputeLogRecord(definition, avg, lastValue, result.ResultCode, result.ErrorCode, result.ErrorMessage, periodEndTimeUtc);
            if (logRecord != null)
            {
                return new List<string>
                {
                    logRecord.ToJson()
                };
            }
            else
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// A snapshot has one value, which is passed as both the result value and the last value.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForSnapshot(XPathSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
        {
            var value = ComputeSensorValue(definition, snapshot.LastValue);

            LogRecord logRecord = ComputeLogRecord(definition, value, value, snapshot.ResultCode, snapshot.ErrorCode, snapshot.ErrorMessage, timestampUtc);
            if (logRecord != null)
            {
                return new List<string>
                {
                    logRecord.ToJson()
                };
            }
            else
            {
                return new List<string>();
            }
            
        }

        /// <summary>
        /// Returns null, so no record is written, when the code is OK or a level code but the
        /// relevant value is absent. Log type 0 marks OK, 1 a warning and 2 a problem.
        /// </summary>
        private LogRecord ComputeLogRecord(XPathSensorDefinition definition, SensorValue result, SensorValue lastValue, short resultCode, int errorCode, string errorMessage, DateTime timestampUtc)
        {
            var status = (ResultCode)resultCode;
            Type valueType = DataFeedDef.GetApplicableType(definition.ResultValueType);

            const short LogTypeIdOk = 0;
            const short LogTypeIdProblem = 2;
            const short LogTypeIdWarning = 1;

            // Only an initial value; every branch that sets messageTag also sets the type.
            short type = 3;
            string tag = string.Empty;
            string thresholdTag = string.Empty;

            string messageTag = null;

            object levelValue = null;

            switch (status)
            {
                case ResultCode.OK:
                    // OK logs the value passed as result, which for a period is the average rather
                    // than the last value.
                    if (result.HasValue)
                    {
                        type = LogTypeIdOk;
                        tag = CreateSensorValueTag(definition, result);
                        messageTag = string.Format("(LogOK,{0})", tag);
                    }
                    break;
                case ResultCode.ValueTooHighWarning:
                    // Level codes log the last value together with the crossed threshold. The
                    // matching level must still be set in the definition, because its Value is
                    // read.
                    if (lastValue.HasValue)
                    {
                        type = LogTypeIdWarning;
                        // The double level is converted to the result type first, for example 25d
                        // becomes 25m for Decimal, so the threshold tag is formatted the same way
                        // as the value.
                        levelValue = Convert.ChangeType(definition.ValueTooHighWarningLevel.Value, valueType);
                        tag = CreateSensorValueTag(definition, lastValue);
                        thresholdTag = CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, levelValue));
                        messageTag = string.Format("(LogWH,{0},{1})", tag, thresholdTag);
                    }
                    break;
                case ResultCode.ValueTooHighError:
                    if (lastValue.HasValue)
                    {
                        type = LogTypeIdProblem;
                        levelValue = Convert.ChangeType(definition.ValueTooHighErrorLevel.Value, valueType);
                        tag = CreateSensorValueTag(definition, lastValue);
                        thresholdTag = CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, levelValue));
                        messageTag = string.Format("(LogEH,{0},{1})", tag, thresholdTag);
                    }
                    break;
                case ResultCode.ValueTooLowWarning:
                    if (lastValue.HasValue)
                    {
                        type = LogTypeIdWarning;
                        levelValue = Convert.ChangeType(definition.ValueTooLowWarningLevel.Value, valueType);
                        tag = CreateSensorValueTag(definition, lastValue);
                        thresholdTag = CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, levelValue));
                        messageTag = string.Format("(LogWL,{0},{1})", tag, thresholdTag);
                    }
                    break;
                case ResultCode.ValueTooLowError:
                    if (lastValue.HasValue)
                    {
                        type = LogTypeIdProblem;
                        levelValue = Convert.ChangeType(definition.ValueTooLowErrorLevel.Value, valueType);
                        tag = CreateSensorValueTag(definition, lastValue);
                        thresholdTag = CreateSensorValueTag(definition, SensorValueFactory.Create(definition.ResultValueType, levelValue));
                        messageTag = string.Format("(LogEL,{0},{1})", tag, thresholdTag);
                    }
                    break;
                // The error text is wrapped as a literal tag.
                case ResultCode.HttpRequestError:
                    type = LogTypeIdProblem;
                    messageTag = string.Format("(LogEP,{0})", LanguageTagHelper.CreateLiteralTag(errorMessage));
                    break;
                case ResultCode.XPathQueryEmptyContent:
                    type = LogTypeIdProblem;
                    messageTag = string.Format("(LogEC)", errorMessage);
                    break;
                case ResultCode.XPathException:
                    type = LogTypeIdProblem;
                    messageTag = string.Format("(LogEX,{0})", LanguageTagHelper.CreateLiteralTag(errorMessage));
                    break;
                // Any other code gets a literal of the form code-errorCode message, for example
                // "10999-0 timeout".
                default:
                    type = LogTypeIdProblem;
                    var statusMessageDetail = string.Format("{0}-{1} {2}", resultCode, errorCode, errorMessage);
                    messageTag = string.Format("(LogE,{0})", LanguageTagHelper.CreateLiteralTag(statusMessageDetail));
                    break;
            }

            // No message tag means there is nothing to report.
            if (messageTag != null)
            {
                return new LogRecord
                {
                    DeviceLogTypeId = type,
                    ResultCode = resultCode,
                    Message = messageTag,
                    TimestampUtc = timestampUtc
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Any non-OK code, warnings included, adds one ErrorInfo block with the code, error code
        /// and message; an OK result or null input yields an empty list.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(XPathSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (result != null)
            {
                var returnValues = new List<Tuple<string, string>>();

                if (result.ResultCode != (short)ResultCode.OK)
                {
                    // Add error info
                    var errorInfo = new ErrorInfoData()
                    {
                        ResultCode = result.ResultCode,
                        ErrorCode = result.ErrorCode,
                        ErrorMessage = result.ErrorMessage
                    };

                    returnValues.Add(new Tuple<string, string>("ErrorInfo", errorInfo.ToJson()));
                }

                return returnValues;
            }

            // Nothing to return
            return new List<Tuple<string, string>>();
        }

        /// <summary>
        /// Same rule as GetLogBlocksForResult, applied to the snapshot's fields.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(XPathSensorDefinition Definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (snapshot != null)
            {
                var returnValues = new List<Tuple<string, string>>();

                if (snapshot.ResultCode != (short)ResultCode.OK)
                {
                    // Add error info
                    var errorInfo = new ErrorInfoData()
                    {
                        ResultCode = snapshot.ResultCode,
                        ErrorCode = snapshot.ErrorCode,
                        ErrorMessage = snapshot.ErrorMessage
                    };

                    returnValues.Add(new Tuple<string, string>("ErrorInfo", errorInfo.ToJson()));
                }

                return returnValues;
            }

            // Nothing to return
            return new List<Tuple<string, string>>();
        }

        /// <summary>
        /// The sensor produces no binaries, so every request throws.
        /// </summary>
        public Tuple<string, string, byte[]> GetBinaryForResult(XPathSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        public Tuple<string, string, byte[]> GetBinaryForSnapshot(XPathSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        /// <summary>
        /// Any parse failure is rethrown as InvalidOperationException naming the definition and the
        /// raw string.
        /// </summary>
        private SensorValue ComputeSensorValue(XPathSensorDefinition definition, string sensorValueJson)
        {
            try
            {
                return SensorValueFactory.Parse(definition.ResultValueType, sensorValueJson);
            }
            catch
            {
                throw new InvalidOperationException(string.Format("Exception occurred during ComputeSensorValue({0},{1}).", definition, sensorValueJson));
            }
        }

        /// <summary>
        /// Formats a value into a language tag using the definition's format string, unit, rate
        /// unit and adjustment factor.
        /// </summary>
        private string CreateSensorValueTag(XPathSensorDefinition definition, SensorValue sensorValue)
        {
            return LanguageTagHelper.CreateSensorValueTag(sensorValue, definition.FormatString, definition.UnitOfMeasurement, definition.RateUnit, definition.UnitAdjustmentFactor, true);
        }
    }
}
