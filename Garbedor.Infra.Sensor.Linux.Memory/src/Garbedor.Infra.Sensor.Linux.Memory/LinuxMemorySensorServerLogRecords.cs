/*
 * Turns a memory result or snapshot into at most one JSON log record with a severity and a tagged
 * message. Both public entry points first derive available memory with GetAvailableMemory, wrap
 * every amount and percentage as a SensorValue, and pass them to ComputeLogRecord, which picks the
 * severity and message from the result code. ComputeLogRecord returns null when the definition is
 * null, or when a threshold code arrives without the memory amount it reports on. In that case the
 * entry points return an empty list, so each call yields either an empty list or a list holding
 * one serialized record.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using DeviceLogTypeId = Garbedor.Infra.SensorHelper.DeviceLogType;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
    public partial class LinuxMemorySensorServer
    {
        /// <summary>
        /// Returns an empty list for a null result; otherwise at most one record, timestamped with
        /// periodEndTimeUtc.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForResult(LinuxMemorySensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
        {
            if (result == null)
            {
                return new List<string>();
            }

            // Runs first because available memory is not a property of the result; both outputs
            // can come back null when the figures it needs are missing.
            GetAvailableMemory(result, out long? availableMemory, out float? availablePercentage);

            // All SensorValue parameters are positional and share one type, so the order must stay
            // total, available, available %, free, free %, used, used %, cache, cache %, followed
            // by the result code, error code, error message and timestamp.
            var record = ComputeLogRecord(definition, deviceAddress,
                SensorValueFactory.Long.FromValue(result.TotalMemory),
                SensorValueFactory.Long.FromValue(availableMemory),
                SensorValueFactory.Float.FromValue(availablePercentage),
                SensorValueFactory.Long.FromValue(result.FreeMemory),
                SensorValueFactory.Float.FromValue(result.GetMemoryFreePercent()),
                SensorValueFactory.Long.FromValue(result.UsedMemory),
                SensorValueFactory.Float.FromValue(result.GetMemoryUsedPercent()),
                SensorValueFactory.Long.FromValue(result.CacheMemory),
                SensorValueFactory.Float.FromValue(result.GetMemoryCachePercent()),
                result.ResultCode,
                result.ErrorCode,
                result.ErrorMessage,
                periodEndTimeUtc);

            // A null record means no message was produced, so nothing is logged rather than an
            // empty entry.
            if (record != null)
            {
                return new List<string>
                {
                    record.ToJson()
                };
            }

            return new List<string>();
        }

        /// <summary>
        /// Snapshot counterpart with the same steps, using timestampUtc as the record time.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForSnapshot(LinuxMemorySensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
        {
            if (snapshot == null)
            {
                return new List<string>();
            }

            GetAvailableMemory(snapshot, out long? availableMemory, out float? availablePercentage);

            var record = ComputeLogRecord(definition, deviceAddress,
                SensorValueFactory.Long.FromValue(snapshot.TotalMemory),
                SensorValueFactory.Long.FromValue(availableMemory),
                SensorValueFactory.Float.FromValue(availablePercentage),
                SensorValueFactory.Long.FromValue(snapshot.FreeMemory),
                SensorValueFactory.Float.FromValue(snapshot.GetMemoryFreePercent()),
                SensorValueFactory.Long.FromValue(snapshot.UsedMemory),
                SensorValueFactory.Float.FromValue(snapshot.GetMemoryUsedPercent()),
                SensorValueFactory.Long.FromValue(snapshot.CacheMemory),
                SensorValueFactory.Float.FromValue(snapshot.GetMemoryCachePercent()),
                snapshot.ResultCode,
                snapshot.ErrorCode,
                snapshot.ErrorMessage,
                timestampUtc);

            if (record != null)
            {
                return new List<string>
                {
                    record.ToJson()
                };
            }

            return new List<string>();
        }

        /// <summary>
        /// Chooses the log type and message from the result code. Each message is a parenthesised,
        /// comma-separated list made of a leading token followed by tags built from values, formats
        /// and units. Amount tags use "#,##0" with "MByte" and percentage tags use "0" with "%",
        /// the same formats as the feed definitions.
        /// </summary>
        private LogRecord ComputeLogRecord(LinuxMemorySensorDefinition definition, string deviceAddress, SensorValue totalMemory, SensorValue availableMemory, SensorValue availableMemoryPercent, SensorValue freeMemory, SensorValue freeMemoryPercent, SensorValue usedMemory, SensorValue usedMemoryPercent, SensorValue cacheMemory, SensorValue cacheMemoryPercent, short resultCode, int errorCode, string errorMessage, DateTime timestampUtc)
        {
            // A null definition yields no record for any code, including codes whose message never
            // reads the definition.
            if (definition == null)
            {
                return null;
            }

            // Every case below reassigns the log type. This default survives only in a threshold
            // case whose value is missing, where message stays null and no record is built anyway.
            short deviceLogTypeId = DeviceLogTypeId.UnknownError;
            string message = null;

            switch ((ResultCode)resultCode)
            {
                case ResultCode.OK:
                    deviceLogTypeId = DeviceLogTypeId.Information;
                    var totalMemoryTag = LanguageTagHelper.CreateSensorValueTag(totalMemory, "#,##0", "MByte");
                    var availableMemoryTag = LanguageTagHelper.CreateSensorValueTag(availableMemory, "#,##0", "MByte");
                    var freeMemoryTag = LanguageTagHelper.CreateSensorValueTag(freeMemory, "#,##0", "MByte");
                    var usedMemoryTag = LanguageTagHelper.CreateSensorValueTag(usedMemory, "#,##0", "MByte");
                    var cacheMemoryTag = LanguageTagHelper.CreateSensorValueTag(cacheMemory, "#,##0", "MByte");
                    var availableMemoryPercentageTag = LanguageTagHelper.CreateSensorValueTag(availableMemoryPercent, "0", "%");
                    var freeMemoryPercentageTag = LanguageTagHelper.CreateSensorValueTag(freeMemoryPercent, "0", "%");
                    var usedMemoryPercentageTag = LanguageTagHelper.CreateSensorValueTag(usedMemoryPercent, "0", "%");
                    var cacheMemoryPercentageTag = LanguageTagHelper.CreateSensorValueTag(cacheMemoryPercent, "0", "%");

                    // The available percentage leads the OK message, ahead of the total and
                    // available amounts; free, used and cache then follow, each as amount then
                    // percentage.
                    message =
                        "(LogOK," +
                        availableMemoryPercentageTag + "," +
                        totalMemoryTag + "," +
                        availableMemoryTag + "," +
                        freeMemoryTag + "," +
                        freeMemoryPercentageTag + "," +
                        usedMemoryTag + "," +
                        usedMemoryPercentageTag + "," +
                        cacheMemoryTag + "," +
                        cacheMemoryPercentageTag +
                        ")";
                    break;
                // The threshold cases build a message only when the amount they report on is
                // present. If it is absent, message stays null and the method returns null.
                case ResultCode.FreeMemoryTooLowWarning:
                    if (freeMemory.HasValue)
                    {
                        deviceLogTypeId = DeviceLogTypeId.Warning;
                        // freeMemoryPercentageTag was declared with var in the OK case; a switch
                        // block is a single scope, so here it is only assigned, which compiles
                        // because this case assigns it before reading it.
                        freeMemoryPercentageTag = LanguageTagHelper.CreateSensorValueTag(freeMemoryPercent, "0", "%");
                        // The threshold is an integer from the definition, wrapped as an Integer
                        // sensor value and shown as a whole percentage with format "0" and unit
                        // "%".
                        var warningLevelTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.WarningLevel), "0", "%");

                        message =
                            "(LOGW1," +
                            freeMemoryPercentageTag + "," +
                            warningLevelTag +
                            ")";
                    }
                    break;
                // Same shape as the warning case, but logged as Error and tagged with
                // definition.ErrorLevel.
                case ResultCode.FreeMemoryTooLowError:
                    if (freeMemory.HasValue)
                    {
                        deviceLogTypeId = DeviceLogTypeId.Error;
                        freeMemoryPercentageTag = LanguageTagHelper.CreateSensorValueTag(freeMemoryPercent, "0", "%");
                        var errorLevelTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.ErrorLevel), "0", "%");

                        message =
                            "(LOGE1," +
                            freeMemoryPercentageTag + "," +
                            errorLevelTag +
                            ")";
                    }
                    break;
                // Used-memory thresholds come from UsedMemoryWarningLevel and
                // UsedMemoryErrorLevel, separate from the free-memory WarningLevel and ErrorLevel.
                case ResultCode.UsedMemoryTooHighWarning:
                    if (usedMemory.HasValue)
                    {
                        deviceLogTypeId = DeviceLogTypeId.Warning;
                        usedMemoryPercentageTag = LanguageTagHelper.CreateSensorValueTag(usedMemoryPercent, "0", "%");
                        var warningLevelTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.UsedMemoryWarningLevel), "0", "%");

                        message =
                            "(LOGUMW," +
                            usedMemoryPercentageTag + "," +
                            warningLevelTag +
                            ")";
                    }
                    break;
                case ResultCode.UsedMemoryTooHighError:
                    if (usedMemory.HasValue)
                    {
                        deviceLogTypeId = DeviceLogTypeId.Error;
                        usedMemoryPercentageTag = LanguageTagHelper.CreateSensorValueTag(usedMemoryPercent, "0", "%");
                        var errorLevelTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.UsedMemoryErrorLevel), "0", "%");

                        message =
                            "(LOGUME," +
                            usedMemoryPercentageTag + "," +
                            errorLevelTag +
                            ")";
                    }
                    break;
                // Carries no values, only the token.
                case ResultCode.ParseError:
                    deviceLogTypeId = DeviceLogTypeId.Error;

                    message =
                            "(LOGEP)";
                    break;
                // Tags the total memory amount; totalMemoryTag is the variable declared in the OK
                // case, assigned here.
                case ResultCode.InvalidTotalMemory:
                    deviceLogTypeId = DeviceLogTypeId.Error;

                    totalMemoryTag = LanguageTagHelper.CreateSensorValueTag(totalMemory, "#,##0", "MByte");

                    message =
                            "(LOGEITM," +
                            totalMemoryTag +
                            ")";
                    break;
                // The host and lookup errors quote the configured deviceAddress as a literal tag,
                // and the lookup case also appends the error code.
                case ResultCode.InvalidHost:
                    deviceLogTypeId = DeviceLogTypeId.Error;

                    message =
                        "(LOGEI," +
                        LanguageTagHelper.CreateLiteralTag(deviceAddress) +
                        ")";
                    break;
                case ResultCode.HostnameLookupError:
                    deviceLogTypeId = DeviceLogTypeId.Error;

                    message =
                        "(LOGED," +
                        LanguageTagHelper.CreateLiteralTag(deviceAddress) + "," + LanguageTagHelper.CreateLiteralTag(errorCode) +
                        ")";
                    break;
                case ResultCode.TimeoutError:
                    deviceLogTypeId = DeviceLogTypeId.Error;

                    message =
                        "(LOGET," + LanguageTagHelper.CreateLiteralTag(deviceAddress) +
                        ")";
                    break;
                // Reports only the error code, without the device address.
                case ResultCode.UnexpectedEmptyResult:
                    deviceLogTypeId = DeviceLogTypeId.Error;

                    message =
                        "(LOGEE," +
                        LanguageTagHelper.CreateLiteralTag(errorCode) +
                        ")";
                    break;
                // Builds the same message as the default case below, but is logged as UnknownError
                // instead of Error.
                case ResultCode.ErrorIgnored:
                    deviceLogTypeId = DeviceLogTypeId.UnknownError;

                    message =
                        "(LOGU," +
                        LanguageTagHelper.CreateLiteralTag(deviceAddress) + "," +
                        LanguageTagHelper.CreateLiteralTag(resultCode) + "," +
                        LanguageTagHelper.CreateLiteralTag(errorMessage) + "," +
                        LanguageTagHelper.CreateLiteralTag(errorCode) +
                        ")";
                    break;
                // Any other code, including values with no named ResultCode member, is logged as
                // Error with the address, raw result code, error message and error code.
                default: // general error
                    deviceLogTypeId = DeviceLogTypeId.Error;

                    message =
                        "(LOGU," +
                        LanguageTagHelper.CreateLiteralTag(deviceAddress) + "," +
                        LanguageTagHelper.CreateLiteralTag(resultCode) + "," +
                        LanguageTagHelper.CreateLiteralTag(errorMessage) + "," +
                        LanguageTagHelper.CreateLiteralTag(errorCode) +
                        ")";
                    break;
            }

            // Only the threshold cases can leave message null, because every other case sets a
            // non-empty string, so this check drops exactly those cases.
            if (!string.IsNullOrWhiteSpace(message))
            {
                return new LogRecord()
                {
                    DeviceLogTypeId = deviceLogTypeId,
                    ResultCode = resultCode,
                    Message = message,
                    TimestampUtc = timestampUtc
                };
            }

            return null;
        }

        /// <summary>
        /// Computes the remaining memory.
        /// </summary>
        /// <param name="memory">The total and free memory.</param>
        /// <param name="availableMemory">The available amount of megabytes.</param>
        /// <param name="availablePercentage">The available percentage.</param>
        private void GetAvailableMemory(ITotalAndFreeMemory memory, out long? availableMemory, out float? availablePercentage)
        {
            // Both outputs start null and stay null when neither used and total together nor free
            // is present; the branches below are tried in order and the first whose inputs are all
            // present wins.
            availablePercentage = null;
            availableMemory = null;

            // Preferred path: available memory is total minus used. For example, a total of 8000
            // and used of 6000 give 2000, and a used percentage of 75 gives 25; the percentage
            // stays null when GetMemoryUsedPercent returns null.
            if (memory.UsedMemory != null && memory.TotalMemory != null)
            {
                availableMemory = memory.TotalMemory.Value - memory.UsedMemory.Value;
                var memoryUsedPercent = memory.GetMemoryUsedPercent();
                if (memoryUsedPercent != null)
                {
                    availablePercentage = 100 - memoryUsedPercent;
                }
            }
            else if (memory.FreeMemory != null && memory.CacheMemory != null)
            {
                // Used when used and total are not both present: free plus cache counts as
                // available. For example, free 1000 and cache 3000 give 4000, and 12.5% plus 37.5%
                // give 50%; both percentages must be non-null for the percentage to be set.
                availableMemory = memory.FreeMemory.Value + memory.CacheMemory.Value;
                var freeMemoryPercent = memory.GetMemoryFreePercent();
                var cachedMemoryPercent = memory.GetMemoryCachePercent();
                if (freeMemoryPercent != null && cachedMemoryPercent != null)
                {
                    availablePercentage = freeMemoryPercent + cachedMemoryPercent;
                }
            }
            else if (memory.FreeMemory != null)
            {
                // Used when cache is unknown: free memory alone is taken as available, and the
                // free percentage is used unchanged.
                availableMemory = memory.FreeMemory.Value;
                var freeMemoryPercent = memory.GetMemoryFreePercent();
                if (freeMemoryPercent != null)
                {
                    availablePercentage = freeMemoryPercent;
                }
            }
        }
    }
}
