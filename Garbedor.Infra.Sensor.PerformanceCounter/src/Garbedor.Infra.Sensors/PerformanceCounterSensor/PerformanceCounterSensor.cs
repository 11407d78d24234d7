/*
 * Defines the settings for sampling one Windows performance counter on a device, and turns the
 * sampled values into a data feed, log records and log blocks. PerformanceCounterSensorDefinition
 * holds three things: the counter's category, name and instance, its display formatting, and
 * optional low and high warning and error limits. PerformanceCounterSensorServer reads that
 * definition together with either a SensorResult aggregated over a period or a single
 * SensorSnapshot. From these it builds float sensor values, language-tag messages and JSON blocks.
 * PerformanceCounterWrapper opens the counter locally or on a remote machine on first use,
 * discards the first reading, and must be disposed exactly once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using DeviceLogTypeId = Garbedor.Infra.SensorHelper.DeviceLogType;
using Garbedor.Infra.SensorHelper;
using Tuple = System.Tuple;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
    /// <summary>
    /// Serialized as a data contract, where each property's DataMember Name is the short key it is
    /// written under. Renaming a property leaves existing serialized definitions readable, but
    /// changing a Name does not.
    /// </summary>
    [Guid("bd394e39-799e-4323-972d-26e67b60f327")]
    [DataContract]
    public class PerformanceCounterSensorDefinition : SensorHelper.DefinitionBase
    {
        /// <summary>
        /// CounterCategory, CounterName and CounterInstance appear as literal tags in the error
        /// messages built by ComputeLogRecord when the counter cannot be created, found or
        /// accessed. The Ordinal values place the instance (2) between the category (1) and the
        /// name (3).
        /// </summary>
        [DataMember(Name = "CC")]
        [DataType("PerformanceCounterCategory")]
        [Location(Tab = "PerfCounterTab", Section = "PerfCounterSection", Ordinal = 1)]
        public string CounterCategory { get; set; }

        [DataMember(Name = "CN")]
        [DataType("PerformanceCounterName")]
        [Location(Tab = "PerfCounterTab", Section = "PerfCounterSection", Ordinal = 3)]
        public string CounterName { get; set; }

        /// <summary>
        /// ConvertEmptyStringToNull = false keeps an empty instance as "" instead of turning it
        /// into null. The Memory example relies on this, since it uses an empty instance.
        /// </summary>
        [DataMember(Name = "CI")]
        [DataType("PerformanceCounterInstance")]
        [DisplayFormat(ConvertEmptyStringToNull = false)]
        [Location(Tab = "PerfCounterTab", Section = "PerfCounterSection", Ordinal = 2)]
        public string CounterInstance { get; set; }

        /// <summary>
        /// Description and DisplayName are Required, and both are copied into the single data feed
        /// definition built by GetDataFeedDefinitions.
        /// </summary>
        [DataMember(Name = "DE")]
        [Required]
        [DataType("StringLengthLong")]
        [Location(Tab = "PerfCounterTab", Section = "FormattingSection", Ordinal = 1)]
        public string Description { get; set; }

        [DataMember(Name = "DN")]
        [Required]
        [Location(Tab = "PerfCounterTab", Section = "FormattingSection", Ordinal = 2)]
        public string DisplayName { get; set; }

        /// <summary>
        /// All four limits are nullable. When ComputeLogRecord formats a limit into a too-high or
        /// too-low message, a null limit is shown as 0.
        /// </summary>
        [DataMember(Name = "WL1")]
        [Location(Tab = "LevelsTab", Section = "LevelsSection", Ordinal = 1)]
        public float? ValueTooLowWarningLevel { get; set; }

        [DataMember(Name = "WL2")]
        [Location(Tab = "LevelsTab", Section = "LevelsSection", Ordinal = 2)]
        public float? ValueTooHighWarningLevel { get; set; }

        [DataMember(Name = "EL1")]
        [Location(Tab = "LevelsTab", Section = "LevelsSection", Ordinal = 3)]
        public float? ValueTooLowErrorLevel { get; set; }

        [DataMember(Name = "EL2")]
        [Location(Tab = "LevelsTab", Section = "LevelsSection", Ordinal = 4)]
        public float? ValueTooHighErrorLevel { get; set; }

        [DataMember(Name = "ICNA")]
        [Location(Tab = "LevelsTab", Section = "LevelsSection", Ordinal = 5)]
        public bool IgnoreCounterNotAvailable { get; set; }

        /// <summary>
        /// FormatString, UnitOfMeasurement, RateUnit and UnitAdjustmentFactor are passed together
        /// to the data feed definition, to every sensor value tag and to the ValuesOverview blocks.
        /// A value is therefore formatted the same way in all three places.
        /// </summary>
        [DataMember(Name = "FS")]
        [Location(Tab = "PerfCounterTab", Section = "FormattingSection", Ordinal = 3)]
        public string FormatString { get; set; }

        /// <summary>
        /// Only a unit equal to exactly "%" turns UseSpace off in those places; the comparison is
        /// ordinal, so "%" with surrounding spaces still counts as any other unit. Every other
        /// unit, including an empty one, keeps UseSpace true.
        /// </summary>
        [DataMember(Name = "UM")]
        [Location(Tab = "PerfCounterTab", Section = "FormattingSection", Ordinal = 4)]
        public string UnitOfMeasurement { get; set; }

        [DataMember(Name = "RU")]
        [Location(Tab = "PerfCounterTab", Section = "FormattingSection", Ordinal = 5)]
        public RateUnitEnum RateUnit { get; set; }

        [DataMember(Name = "AF")]
        [Location(Tab = "PerfCounterTab", Section = "FormattingSection", Ordinal = 6)]
        public int UnitAdjustmentFactor { get; set; }

        /// <summary>
        /// The constructor gives the text fields empty strings and the limits null.
        /// CounterCategory, CounterName and CounterInstance are not set here and stay null until
        /// assigned.
        /// </summary>
        public PerformanceCounterSensorDefinition()
        {
            Description = "";
            DisplayName = "";
            FormatString = "";
            UnitOfMeasurement = "";
            RateUnit = 0;
            UnitAdjustmentFactor = 0;
            ValueTooLowWarningLevel = null;
            ValueTooLowErrorLevel = null;
            ValueTooHighWarningLevel = null;
            ValueTooHighErrorLevel = null;
            IgnoreCounterNotAvailable = false;
        }

        /// <summary>
        /// Builds a new dictionary on every read, keyed by a numbered label. Each Tuple holds a
        /// device address, the string "perf" and a filled-in definition. Apart from the address,
        /// the entries differ only in counter, instance, format, unit and rate unit, plus a low
        /// warning limit of 50 on the free disk space entry.
        /// </summary>
        public static Dictionary<string, Tuple<string, string, object>> Examples
        {
            get
            {
                // Because the dictionary and its definitions are created fresh on each get, a
                // caller may change an entry without affecting later reads.
                return new Dictionary<string, Tuple<string, string, object>>()
                    {
                        { "1. Processor / Processor % on host-a.example",               new Tuple<string, string, object>(
                            "10.180.1.23",
                            "perf",
                            new PerformanceCounterSensorDefinition() {
                                CounterCategory = "Processor",
                                CounterName = "% Processor Time",
                                CounterInstance = "_Total",                                
                                ValueTooLowWarningLevel = null,
                                ValueTooHighWarningLevel = null,
                                ValueTooLowErrorLevel = null,
                                ValueTooHighErrorLevel = null,
                                IgnoreCounterNotAvailable = false,
                                FormatString = "0.00",
                                UnitOfMeasurement = "%",
                                RateUnit = 0,
                                UnitAdjustmentFactor = 0
                            }) },

                        { "2. Memory / Bytes Available on host-a.example",              new Tuple<string, string, object>(
                            "10.180.1.23",
                            "perf",
                            new PerformanceCounterSensorDefinition() {
                                CounterCategory = "Memory",
                                CounterName = "Available Bytes",
                                CounterInstance = "",                                
                                ValueTooLowWarningLevel = null,
                                ValueTooHighWarningLevel = null,
                                ValueTooLowErrorLevel = null,
                                ValueTooHighErrorLevel = null,
                                IgnoreCounterNotAvailable = false,
                                FormatString = "#,##0",
                                UnitOfMeasurement = "Bytes",
                                RateUnit = RateUnitEnum.none,
                                UnitAdjustmentFactor = 0
                            }) },

                        { "3. Logical Disk/ % Free Space C: on host-a.example",         new Tuple<string, string, object>(
                            "10.180.1.23",
                            "perf",
                            new PerformanceCounterSensorDefinition() {
                                CounterCategory = "LogicalDisk",
                                CounterName = "% Free Space",
                                CounterInstance = "C:",
                                ValueTooLowWarningLevel = 50,
                                ValueTooHighWarningLevel = null,
                                ValueTooLowErrorLevel = null,
                                ValueTooHighErrorLevel = null,
                                IgnoreCounterNotAvailable = false,
                                FormatString = "0.00",
                                UnitOfMeasurement = "%",
                                RateUnit = RateUnitEnum.none,
                                UnitAdjustmentFactor = 0
                            }) },

                        { "4. Logical Disk/ Bytes/sec on host-a.example",               new Tuple<string, string, object>(
                            "10.180.1.23",
                            "perf",
                            new PerformanceCounterSensorDefinition() {
                                CounterCategory = "LogicalDisk",
                                CounterName = "Disk Bytes/sec",
                                CounterInstance = "_Total",
                                ValueTooLowWarningLevel = null,
                                ValueTooHighWarningLevel = null,
                                ValueTooLowErrorLevel = null,
                                ValueTooHighErrorLevel = null,
                                IgnoreCounterNotAvailable = false,
                                FormatString = "#,##0",
                                UnitOfMeasurement = "Bytes",
                                RateUnit = RateUnitEnum.second,
                                UnitAdjustmentFactor = 0
                            }) },

                        { "5. Processor / Processor % on host-b.example",                new Tuple<string, string, object>(
                            "10.182.1.159",
                            "perf",
                            new PerformanceCounterSensorDefinition() {
                                CounterCategory = "Processor",
                                CounterName = "% Processor Time",
                                CounterInstance = "_Total",                                
                                ValueTooLowWarningLevel = null,
                                ValueTooHighWarningLevel = null,
                                ValueTooLowErrorLevel = null,
                                ValueTooHighErrorLevel = null,
                                IgnoreCounterNotAvailable = false,
                                FormatString = "0.00",
                                UnitOfMeasurement = "%",
                                RateUnit = RateUnitEnum.none,
                                UnitAdjustmentFactor = 0
                            }) },

                        { "6. Web Service / Requests/sec on host-b.example",             new Tuple<string, string, object>(
                            "10.182.1.159",
                            "perf",
                            new PerformanceCounterSensorDefinition() {
                                CounterCategory = "Web Service",
                                CounterName = "Get Requests/sec",
                                CounterInstance = "_Total",                                
                                ValueTooLowWarningLevel = null,
                                ValueTooHighWarningLevel = null,
                                ValueTooLowErrorLevel = null,
                                ValueTooHighErrorLevel = null,
                                IgnoreCounterNotAvailable = false,
                                FormatString = "#,##0",
                                UnitOfMeasurement = "Get Requests",
                                RateUnit = RateUnitEnum.second,
                                UnitAdjustmentFactor = 0
                            }) },

                        { "7. Processor / Processor % on current machine",      new Tuple<string, string, object>(
                            "127.0.0.1",
                            "perf",
                            new PerformanceCounterSensorDefinition() {
                                CounterCategory = "Processor",
                                CounterName = "% Processor Time",
                                CounterInstance = "_Total",                                
                                ValueTooLowWarningLevel = null,
                                ValueTooHighWarningLevel = null,
                                ValueTooLowErrorLevel = null,
                                ValueTooHighErrorLevel = null,
                                IgnoreCounterNotAvailable = false,
                                FormatString = "0.00",
                                UnitOfMeasurement = "%",
                                RateUnit = RateUnitEnum.none,
                                UnitAdjustmentFactor = 0
                            }) },

                        { "8. Processor / Processor % on host-c.example",               new Tuple<string, string, object>(
                            "10.184.1.30",
                            "perf",
                            new PerformanceCounterSensorDefinition() {
                                CounterCategory = "Processor",
                                CounterName = "% Processor Time",
                                CounterInstance = "_Total",                                
                                ValueTooLowWarningLevel = null,
                                ValueTooHighWarningLevel = null,
                                ValueTooLowErrorLevel = null,
                                ValueTooHighErrorLevel = null,
                                IgnoreCounterNotAvailable = false,
                                FormatString = "0.00",
                                UnitOfMeasurement = "%",
                                RateUnit = RateUnitEnum.none,
                                UnitAdjustmentFactor = 0
                            }) },

                        { "9. Processor / Processor % on host-d.example",                new Tuple<string, string, object>(
                            "10.184.1.35",
                            "perf",
                            new PerformanceCounterSensorDefinition() {
                                CounterCategory = "Processor",
                                CounterName = "% Processor Time",
                                CounterInstance = "_Total",                                
                                ValueTooLowWarningLevel = null,
                                ValueTooHighWarningLevel = null,
                                ValueTooLowErrorLevel = null,
                                ValueTooHighErrorLevel = null,
                                IgnoreCounterNotAvailable = false,
                                FormatString = "0.00",
                                UnitOfMeasurement = "%",
                                RateUnit = RateUnitEnum.none,
                                UnitAdjustmentFactor = 0
                            }) }

                    };
            }
        }
    }

    /// <summary>
    /// Has no fields of its own; every method works only from its arguments, apart from the
    /// credential-set count it passes through. It exposes a single float data feed with id 0, and
    /// the value methods ignore dataFeedId.
    /// </summary>
    public class PerformanceCounterSensorServer : SensorHelper.SensorServerBase<PerformanceCounterSensorDefinition, SensorSnapshot, SensorResult, float>
    {
        /// <summary>
        /// Returns the static NumberOfCredentialSets declared on PerformanceCounterSensor.
        /// </summary>
        public int NumberOfCredentialSets
        {
            get
            {
                return PerformanceCounterSensor.NumberOfCredentialSets;
            }
        }

        #region Sensor Values / Log Records
        /// <summary>
        /// The feed value for a device period is the period average. Min, max and count appear only
        /// in the ValuesOverview log block.
        /// </summary>
        protected override SensorValue GetDataFeedValueForDevicePeriod(PerformanceCounterSensorDefinition definition, Int16 dataFeedId, SensorResult periodResult)
        {
            // ComputeSensorValue turns a null Avg into SensorValueFactory.Null instead of a float
            // value.
            return this.ComputeSensorValue(periodResult.Avg);
        }

        /// <summary>
        /// A storage period arrives as a plain float, so the value passed on here is never null.
        /// </summary>
        protected override SensorValue GetDataFeedValueForStoragePeriod(PerformanceCounterSensorDefinition definition, Int16 dataFeedId, float storagePeriodResult)
        {
            return this.ComputeSensorValue(storagePeriodResult);
        }

        /// <summary>
        /// Takes the timestamp from result.LastTime, not from periodEndTimeUtc. The value is cast
        /// to double? directly instead of going through ComputeSensorValue.
        /// </summary>
        protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(PerformanceCounterSensorDefinition definition, Int16 dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
        {
            return SensorValueWithTimestamp.Double(result.LastTime, (double?)result.LastValue);
        }

        /// <summary>
        /// A snapshot carries a single reading, so its LastValue is the feed value.
        /// </summary>
        protected override SensorValue GetDataFeedValueForSnapshot(PerformanceCounterSensorDefinition definition, Int16 dataFeedId, SensorSnapshot snapshot)
        {
            return this.ComputeSensorValue(snapshot.LastValue);
        }

        /// <summary>
        /// Returns a list with exactly one Float feed, id 0. Its name, description and formatting
        /// are copied from the definition.
        /// </summary>
        protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(PerformanceCounterSensorDefinition definition)
        {
            // Example: unit "%" gives UseSpace false, while unit "Bytes" or an empty unit gives
            // UseSpace true.
            var unitSpace = true;
            if (definition.UnitOfMeasurement == "%")
            {
                unitSpace = false;
            }
            return new List<DataFeedDef>() 
            {
                    new DataFeedDef() 
                    {
                        DataFeedId = 0,
                        Description = definition.Description,
                        DisplayName = definition.DisplayName,
                        Type = DataFeedDefType.Float,
                        UnitOfMeasurement = definition.UnitOfMeasurement,
                        RateUnit = definition.RateUnit,
                        UnitAdjustmentFactor = definition.UnitAdjustmentFactor,
                        Format = definition.FormatString,
                        UseSpace = unitSpace
                    }
            };
        }

        /// <summary>
        /// Returns at most one JSON log record for the period. A null result, or a result code
        /// whose required value is missing, gives an empty list.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForResult(PerformanceCounterSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
        {
            if (result == null)
            {
                return new List<string>();
            }

            // ComputeLogRecord uses the average for ResultCode.OK and the last value for the four
            // limit codes, so both are computed up front.
            var average = this.ComputeSensorValue(result.Avg);
            var last = this.ComputeSensorValue(result.LastValue);

            var logRecord = ComputeLogRecord(definition, average, last, result.ResultCode, periodEndTimeUtc);
            // ComputeLogRecord returns null when it could not build a message. The caller then
            // gets an empty list rather than a record.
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
        /// A snapshot has one reading, so the same LastValue serves as both the average and the
        /// last value given to ComputeLogRecord.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForSnapshot(PerformanceCounterSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
        {
            var average = this.ComputeSensorValue(snapshot.LastValue);
            var last = this.ComputeSensorValue(snapshot.LastValue);

            var logRecord = ComputeLogRecord(definition, average, last, snapshot.ResultCode, timestampUtc);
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
        /// Maps the numeric result code to a log level and a message made of a log key plus
        /// language tags. Example: with ValueTooHighWarningLevel = 90, unit "%", code
        /// ValueTooHighWarning and last value 95, the result is level Warning with message
        /// "(LogWH,&lt;tag for 95&gt;,&lt;tag for 90&gt;)". Both tags use the definition's format
        /// string, unit, rate unit and adjustment factor.
        /// </summary>
        private LogRecord ComputeLogRecord(PerformanceCounterSensorDefinition definition, SensorValue resultAvg, SensorValue lastValue, short resultCode, DateTime timestampUtc)
        {
            // Any code not named in the switch falls to the default branch.
            ResultCode rc = (ResultCode)resultCode;

            // The level stays Detail only for ErrorIgnored and for OK or limit codes that lack a
            // value. In the second case message stays null and no record is produced.
            short level = DeviceLogTypeId.Detail;
            string sensorValueLogMessage = string.Empty;
            string tooLowHighLogMessage = string.Empty;
            string message = null;
            float limitValue = 0;
            // The five limit and OK cases each set a message only when the value they need is
            // present; every other case always sets one.
            switch (rc)
            {
                case ResultCode.OK:
                    // An OK result with a null average produces no record at all, not an OK record
                    // without a value.
                    if (resultAvg.HasValue)
                    {
                        level = DeviceLogTypeId.Ok;
                        sensorValueLogMessage = CreateSensorValueTag(definition, resultAvg);
                        message = String.Format("(LogOK,{0})", sensorValueLogMessage);
                    }
                    break;
                case ResultCode.ValueTooHighWarning:
                    if (lastValue.HasValue)
                    {
                        level = DeviceLogTypeId.Warning;
                        // The limit is converted with ComputeSensorValue and tagged with the same
                        // formatting as the reading, so both show in the same unit. A missing
                        // limit is shown as 0.
                        limitValue = definition.ValueTooHighWarningLevel == null ? 0 : (float)definition.ValueTooHighWarningLevel;
                        sensorValueLogMessage = CreateSensorValueTag(definition, lastValue);
                        tooLowHighLogMessage = CreateSensorValueTag(definition, ComputeSensorValue(limitValue));
                        message = String.Format("(LogWH,{0},{1})", sensorValueLogMessage, tooLowHighLogMessage);
                    }
                    break;
                case ResultCode.ValueTooHighError:
                    if (lastValue.HasValue)
                    {
                        level = DeviceLogTypeId.Error;
                        limitValue = definition.ValueTooHighErrorLevel == null ? 0 : (float)definition.ValueTooHighErrorLevel;
                        sensorValueLogMessage = CreateSensorValueTag(definition, lastValue);
                        tooLowHighLogMessage = CreateSensorValueTag(definition, ComputeSensorValue(limitValue));
                        message = String.Format("(LogEH,{0},{1})", sensorValueLogMessage, tooLowHighLogMessage);
                    }
                    break;
                case ResultCode.ValueTooLowWarning:
                    if (lastValue.HasValue)
                    {
                        level = DeviceLogTypeId.Warning;
                        limitValue = definition.ValueTooLowWarningLevel == null ? 0 : (float)definition.ValueTooLowWarningLevel;
                        sensorValueLogMessage = CreateSensorValueTag(definition, lastValue);
                        tooLowHighLogMessage = CreateSensorValueTag(definition, ComputeSensorValue(limitValue));
                        message = String.Format("(LogWL,{0},{1})", sensorValueLogMessage, tooLowHighLogMessage);
                    }
                    break;
                case ResultCode.ValueTooLowError:
                    if (lastValue.HasValue)
                    {
                        level = DeviceLogTypeId.Error;
                        limitValue = definition.ValueTooLowErrorLevel == null ? 0 : (float)definition.ValueTooLowErrorLevel;
                        sensorValueLogMessage = CreateSensorValueTag(definition, lastValue);
                        tooLowHighLogMessage = CreateSensorValueTag(definition, ComputeSensorValue(limitValue));
                        message = String.Format("(LogEL,{0},{1})", sensorValueLogMessage, tooLowHighLogMessage);
                    }
                    break;
                // The create, not-found and access-denied errors embed category, name and instance
                // as literal tags, and a null instance is passed through as is. The logon and
                // impersonate errors that follow carry no arguments.
                case ResultCode.CounterCreateError:
                    level = DeviceLogTypeId.Error;
                    message = String.Format("(LogECC,{0},{1},{2})", LanguageTagHelper.CreateLiteralTag(definition.CounterCategory), LanguageTagHelper.CreateLiteralTag(definition.CounterName), LanguageTagHelper.CreateLiteralTag(definition.CounterInstance));
                    break;
                case ResultCode.LogonError:
                    level = DeviceLogTypeId.Error;
                    message = String.Format("(LogELO)");
                    break;
                case ResultCode.ImpersonateError:
                    level = DeviceLogTypeId.Error;
                    message = String.Format("(LogEIM)");
                    break;
                case ResultCode.PerformanceCounterNotFound:
                    level = DeviceLogTypeId.Error;
                    message = String.Format("(LogENF,{0},{1},{2})", LanguageTagHelper.CreateLiteralTag(definition.CounterCategory), LanguageTagHelper.CreateLiteralTag(definition.CounterName), LanguageTagHelper.CreateLiteralTag(definition.CounterInstance));
                    break;
                case ResultCode.AccessDenied:
                    level = DeviceLogTypeId.Error;
                    message = String.Format("(LogEAD,{0},{1},{2})", LanguageTagHelper.CreateLiteralTag(definition.CounterCategory), LanguageTagHelper.CreateLiteralTag(definition.CounterName), LanguageTagHelper.CreateLiteralTag(definition.CounterInstance));
                    break;
                // ErrorIgnored gets the same "(LogE,code)" message as the default branch, but at
                // Detail level instead of Error.
                case (ResultCode.ErrorIgnored):
                    level = DeviceLogTypeId.Detail;
                    message = String.Format("(LogE,{0})", LanguageTagHelper.CreateLiteralTag(resultCode));
                    break;
                // An unlisted code is logged at Error level with its raw numeric value as a
                // literal tag. For example, a code of 77 would give "(LogE,<tag for 77>)".
                default:
                    level = DeviceLogTypeId.Error;
                    message = String.Format("(LogE,{0})", LanguageTagHelper.CreateLiteralTag(resultCode));
                    break;
            }

            // The message is null only when an OK or limit code arrived without the value it
            // needs.
            if(!string.IsNullOrWhiteSpace(message))
            {
                return new LogRecord()
                {
                    DeviceLogTypeId = level,
                    ResultCode = resultCode,
                    Message = message,
                    TimestampUtc = timestampUtc
                };
            }
            else
            {
                return null;
            }
        }
        #endregion

        #region Log Blocks
        /// <summary>
        /// Builds named JSON blocks: "ErrorInfo" comes first when the result code is non-zero, and
        /// "ValuesOverview" always follows. A result with code 0 gives one block, a failed result
        /// gives two, and a null result gives an empty list.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(PerformanceCounterSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            // Every value is created as Float, matching the single Float feed declared in
            // GetDataFeedDefinitions.
            var dataFeedDefType = DataFeedDefType.Float;
            if (result != null)
            {
                var logBlocks = new List<Tuple<string, string>>();
                // ErrorInfo copies the result code, error code and error message as they are,
                // whatever the code is.
                if (result.ResultCode != 0)
                {
                    var errorInfo = new SensorHelper.ErrorInfoData()
                    {
                        ResultCode = result.ResultCode,
                        ErrorCode = result.ErrorCode,
                        ErrorMessage = result.ErrorMessage
                    };
                    logBlocks.Add(new Tuple<string, string>("ErrorInfo", errorInfo.ToJson()));
                }

                // HasResultValues = true and the result's own Count mark this as an aggregate over
                // a period. LastValue, Average, Max and Min are each converted to a float sensor
                // value and then to text.
                var valuesOverview = new SensorHelper.ValuesOverviewData()
                {
                    Type = dataFeedDefType,                    
                    LastValue = SensorValueFactory.Create(dataFeedDefType, result.LastValue).ToString(),
                    LastTime = result.LastTime.ToString(),                    
                    HasResultValues = true,
                    Count = result.Count,
                    Average = SensorValueFactory.Create(dataFeedDefType, result.Avg).ToString(),
                    Max = SensorValueFactory.Create(dataFeedDefType, result.Max).ToString(),
                    Min = SensorValueFactory.Create(dataFeedDefType, result.Min).ToString(),
                    Format = definition.FormatString,
                    UnitOfMeasurement = definition.UnitOfMeasurement,
                    UnitAdjustmentFactor = definition.UnitAdjustmentFactor,
                    RateUnit = definition.RateUnit,
                    UseSpace = definition.UnitOfMeasurement != "%"
                };

                // ValuesOverview is added even for a failed result, so the last, average, max and
                // min are reported alongside the error.
                logBlocks.Add(new Tuple<string, string>("ValuesOverview", valuesOverview.ToJson()));
                return logBlocks;
            }
            else // no results
            {
                // A null result produces no blocks, not an empty ValuesOverview.
                return new List<Tuple<string, string>>();
            }
        }

        /// <summary>
        /// Same block layout as GetLogBlocksForResult, built from one snapshot. A null snapshot
        /// gives an empty list.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(PerformanceCounterSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            var dataFeedDefType = DataFeedDefType.Float;
            if (snapshot != null)
            {
                var logBlocks = new List<Tuple<string, string>>();
                if (snapshot.ResultCode != 0)
                {
                    var errorInfo = new SensorHelper.ErrorInfoData()
                    {
                        ResultCode = snapshot.ResultCode,
                        ErrorCode = snapshot.ErrorCode,
                        ErrorMessage = snapshot.ErrorMessage
                    };
                    logBlocks.Add(new Tuple<string, string>("ErrorInfo", errorInfo.ToJson()));
                }

                // With only one reading, Count is 1, HasResultValues is false, and Average, Max
                // and Min all repeat LastValue. LastTime is the timestampUtc argument wrapped in
                // NullableDateTime, not a time read from the snapshot.
                var valuesOverview = new SensorHelper.ValuesOverviewData()
                {
                    Type = dataFeedDefType,
                    Count = 1,
                    LastValue = SensorValueFactory.Create(dataFeedDefType, snapshot.LastValue).ToString(),
                    LastTime = NullableDateTime.Create(timestampUtc).ToString(),
                    HasResultValues = false,
                    Average = SensorValueFactory.Create(dataFeedDefType, snapshot.LastValue).ToString(),
                    Max = SensorValueFactory.Create(dataFeedDefType, snapshot.LastValue).ToString(),
                    Min = SensorValueFactory.Create(dataFeedDefType, snapshot.LastValue).ToString(),
                    Format = definition.FormatString,
                    UnitOfMeasurement = definition.UnitOfMeasurement,
                    UnitAdjustmentFactor = definition.UnitAdjustmentFactor,
                    RateUnit = definition.RateUnit,
                    UseSpace = definition.UnitOfMeasurement != "%"
                };

                logBlocks.Add(new Tuple<string, string>("ValuesOverview", valuesOverview.ToJson()));
                return logBlocks;
            }
            else // no results
            {             
                return new List<Tuple<string,string>>();
            }
        }

        /// <summary>
        /// This sensor has no binaries, so the method always throws InvalidOperationException, with
        /// the detail code and binary id in the message.
        /// </summary>
        public Tuple<string, string, byte[]> GetBinaryForResult(PerformanceCounterSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException(String.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        /// <summary>
        /// Always throws in the same way for snapshots.
        /// </summary>
        public Tuple<string, string, byte[]> GetBinaryForSnapshot(PerformanceCounterSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException(String.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Maps a missing reading to SensorValueFactory.Null and any other reading to a float
        /// sensor value. ComputeLogRecord checks HasValue on the values produced here.
        /// </summary>
        private SensorValue ComputeSensorValue(float? value)
        {
            if (value == null)
            {
                return SensorValueFactory.Null;
            }

            return SensorValueFactory.Float.FromValue(value);
        }

        /// <summary>
        /// Builds the language tag for one value. It repeats the "%" spacing rule so that log
        /// messages match the feed definition and the ValuesOverview blocks.
        /// </summary>
        private static string CreateSensorValueTag(PerformanceCounterSensorDefinition definition, SensorValue sensorValue)
        {
            var isUnitOfMeasurementWithSpace = true;
            if (definition.UnitOfMeasurement == "%")
            {
                isUnitOfMeasurementWithSpace = false;
            }

            return SensorHelper.LanguageTagHelper.CreateSensorValueTag(
                sensorValue,
                definition.FormatString,
                definition.UnitOfMeasurement,
                definition.RateUnit,
                definition.UnitAdjustmentFactor,
                isUnitOfMeasurementWithSpace);
        }
        #endregion
    }

    /// <summary>
    /// Owns one System.Diagnostics.PerformanceCounter, created lazily on the first NextValue call
    /// and released by Dispose. The first call returns null because that reading is discarded;
    /// later calls return readings from the open counter.
    /// </summary>
    public class PerformanceCounterWrapper : IDisposable
    {
        private readonly string _counterCategory;
        private readonly string _counterName;
        private readonly string _counterInstance;
        private readonly string _machineName;

        /// <summary>
        /// Checked by NextValue and Dispose; once set it is never cleared.
        /// </summary>
        private bool _isDisposed;
        private System.Diagnostics.PerformanceCounter _performanceCounter;
        /// <summary>
        /// Set once after the counter is created and primed, and never cleared, so a working
        /// counter is never reopened.
        /// </summary>
        private bool _isInitialized;        

        /// <summary>
        /// Only stores the arguments. No counter is opened and no DNS lookup is made until the
        /// first NextValue call.
        /// </summary>
        public PerformanceCounterWrapper(string counterCategory, string counterName, string counterInstance, string machineName)
        {
            _counterCategory = counterCategory;
            _counterName = counterName;
            _counterInstance = counterInstance;
            _machineName = machineName;

            _isDisposed = false;
        }

        /// <summary>
        /// A second call throws instead of being ignored, so the owner must dispose exactly once.
        /// The counter is closed only if it was ever created.
        /// </summary>
        public void Dispose()
        {
            // This check runs before _isDisposed is set, so the flag turns true only on the first
            // call.
            if (_isDisposed)
            {
                throw new InvalidOperationException("Already disposed");
            }

            _isDisposed = true;

            if (_performanceCounter != null)
            {
                ClosePerformanceCounter();
            }
        }

        /// <summary>
        /// Throws once the wrapper is disposed. Otherwise the read is passed as a delegate to
        /// PerformanceCounterHelper.PerformPerfCounterAction.
        /// </summary>
        public float? NextValue()
        {
            if (_isDisposed)
            {
                throw new InvalidOperationException("Already disposed");
            }

            return PerformanceCounterHelper.PerformPerfCounterAction(() => GetNextValue());
        }

        private float? GetNextValue()
        {
            // InitializeIfNeeded returns true only on the call that has just created and primed
            // the counter. That call returns null, so the first null means no reading yet, not a
            // failed read.
            if (InitializeIfNeeded())
            {
                return null;
            }

            return _performanceCounter.NextValue();
        }

        /// <summary>
        /// Returns false when the counter is already set up, and true right after creating and
        /// priming a new one.
        /// </summary>
        private bool InitializeIfNeeded()
        {
            if (_isInitialized)
            {
                return false;
            }

            // A counter can exist while _isInitialized is false if an earlier attempt threw after
            // assigning it, for example during the priming NextValue call. That counter is closed
            // before a new one is made.
            if (_performanceCounter != null)
            {
                ClosePerformanceCounter();
            }

            // A local counter is opened with readOnly: true. A remote one uses the machine-name
            // constructor, which also opens the counter read-only.
            if (IsLocalMachine())
            {
                _performanceCounter = new System.Diagnostics.PerformanceCounter(
                        _counterCategory, _counterName, _counterInstance, readOnly: true);
            }
            else
            {
                _performanceCounter = new System.Diagnostics.PerformanceCounter(
                        _counterCategory, _counterName, _counterInstance, _machineName);
            }

            // Call NextValue to initialize the counter, since the first value will always be 0.
            _performanceCounter.NextValue();

            // Set only after both creation and priming succeed. An exception in either step leaves
            // the flag false, so the next NextValue call tries again.
            _isInitialized = true;            
            return true;
        }

        /// <summary>
        /// Returns true for a blank name, "localhost" in any letter case, or an IP literal that
        /// equals one of the addresses DNS returns for this machine's own host name. Any other host
        /// name, including this machine's own name, is treated as remote.
        /// </summary>
        private bool IsLocalMachine()
        {
            if (string.IsNullOrWhiteSpace(_machineName) || 
                _machineName.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            
            IPAddress validIp;
            if (IPAddress.TryParse(_machineName, out validIp))
            {
                // The lookup runs on each initialization attempt for an IP literal. An exception
                // from Dns.GetHostEntry propagates out of InitializeIfNeeded and leaves the
                // wrapper uninitialized.
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.Equals(validIp))
                    {
                        return true;
                    }
                }
            }

            // An unparseable name or an IP literal not found among the local addresses falls
            // through to here.
            return false;
        }

        /// <summary>
        /// Closes and disposes the counter, then clears the field so that later null checks see
        /// that no counter is open.
        /// </summary>
        private void ClosePerformanceCounter()
        {
            _performanceCounter.Close();
            _performanceCounter.Dispose();
            _performanceCounter = null;
        }       
    }

    /// <summary>
    /// A serializable float reading whose timestamp is written as text.
    /// </summary>
    [DataContract]
    public class Sample : SensorHelper.SampleBase
    {
        [DataMember]
        public float Value { get; set; }

        /// <summary>
        /// The DataMember name "TimestampUtc" makes this string property carry the timestamp in
        /// serialized form. The getter formats with NullableDateTime.ToString and the setter parses
        /// with NullableDateTime.Parse, so a round trip works only as long as those two agree on
        /// the text form.
        /// </summary>
        [DataMember(Name="TimestampUtc")]
        public string _TimestampUtc { get { return TimestampUtc.ToString(); } set { TimestampUtc = NullableDateTime.Parse(value); } }

        /// <summary>
        /// Carries no DataMember, so it is serialized only through _TimestampUtc.
        /// </summary>
        public NullableDateTime TimestampUtc { get; set; }
    }
}
