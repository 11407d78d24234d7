/*
 * Exposes a Linux memory sensor's six data feeds: it declares their ids, types, units and display
 * formats, and reads each feed's value from a device-period result, a storage-period result or a
 * snapshot. All four value getters cast the short feed id to the DataFeed enum and switch over the
 * same six cases, so the cases in the getters must match the list built by GetDataFeedDefinitions.
 * Amount feeds are returned as long values taken straight from the memory properties. Percentage
 * feeds are returned as floats computed by the GetMemory...Percent methods of the result or
 * snapshot. Any id outside those six cases throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
    public partial class LinuxMemorySensorServer : SensorServerBase<LinuxMemorySensorDefinition, SensorSnapshot, SensorResult, StoragePeriodResult>
    {
        /// <summary>
        /// Fixed at one; nothing in this class varies it per definition.
        /// </summary>
        public int NumberOfCredentialSets { get { return 1; } }

        /// <summary>
        /// Maps a feed id to a value of the device-period SensorResult: amounts come from its
        /// properties directly and percentages from its own percent methods.
        /// </summary>
        protected override SensorValue GetDataFeedValueForDevicePeriod(LinuxMemorySensorDefinition definition, short dataFeedId, SensorResult result)
        {
            // Casting a short to an enum never fails in C#, so an id with no matching DataFeed
            // member still reaches this switch and falls to the default case.
            switch ((DataFeed)dataFeedId)
            {
                case DataFeed.FreeMemoryBytes:
                    return SensorValueFactory.Long.FromValue(result.FreeMemory);
                case DataFeed.FreeMemoryPercentage:
                    return SensorValueFactory.Float.FromValue(result.GetMemoryFreePercent());
                case DataFeed.UsedMemoryBytes:
                    return SensorValueFactory.Long.FromValue(result.UsedMemory);
                case DataFeed.UsedMemoryPercentage:
                    return SensorValueFactory.Float.FromValue(result.GetMemoryUsedPercent());
                case DataFeed.CacheMemoryBytes:
                    return SensorValueFactory.Long.FromValue(result.CacheMemory);
                case DataFeed.CacheMemoryPercentage:
                    return SensorValueFactory.Float.FromValue(result.GetMemoryCachePercent());
                default:
                    // Reached for any id other than the six memory feeds, including numbers with
                    // no DataFeed member at all; the offending id is put in the exception message.
                    throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
            }
        }

        /// <summary>
        /// Same mapping as the device-period getter but read from a StoragePeriodResult; when a
        /// feed is added, both switches need the new case.
        /// </summary>
        protected override SensorValue GetDataFeedValueForStoragePeriod(LinuxMemorySensorDefinition definition, short dataFeedId, StoragePeriodResult result)
        {
            switch ((DataFeed)dataFeedId)
            {
                case DataFeed.FreeMemoryBytes:
                    return SensorValueFactory.Long.FromValue(result.FreeMemory);
                case DataFeed.FreeMemoryPercentage:
                    return SensorValueFactory.Float.FromValue(result.GetMemoryFreePercent());
                case DataFeed.UsedMemoryBytes:
                    return SensorValueFactory.Long.FromValue(result.UsedMemory);
                case DataFeed.UsedMemoryPercentage:
                    return SensorValueFactory.Float.FromValue(result.GetMemoryUsedPercent());
                case DataFeed.CacheMemoryBytes:
                    return SensorValueFactory.Long.FromValue(result.CacheMemory);
                case DataFeed.CacheMemoryPercentage:
                    return SensorValueFactory.Float.FromValue(result.GetMemoryCachePercent());
                default:
                    throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
            }
        }

        /// <summary>
        /// Pairs each value with result.LastTime, so every feed read from one result carries the
        /// same timestamp, the one stored on the result.
        /// </summary>
        protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(LinuxMemorySensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
        {
            switch ((DataFeed)dataFeedId)
            {
                case DataFeed.FreeMemoryBytes:
                    return SensorValueWithTimestamp.Long(result.LastTime, result.FreeMemory);
                case DataFeed.FreeMemoryPercentage:
                    return SensorValueWithTimestamp.Float(result.LastTime, result.GetMemoryFreePercent());
                case DataFeed.UsedMemoryBytes:
                    return SensorValueWithTimestamp.Long(result.LastTime, result.UsedMemory);
                case DataFeed.UsedMemoryPercentage:
                    return SensorValueWithTimestamp.Float(result.LastTime, result.GetMemoryUsedPercent());
                case DataFeed.CacheMemoryBytes:
                    return SensorValueWithTimestamp.Long(result.LastTime, result.CacheMemory);
                case DataFeed.CacheMemoryPercentage:
                    return SensorValueWithTimestamp.Float(result.LastTime, result.GetMemoryCachePercent());
                default:
                    throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
            }
        }

        /// <summary>
        /// Snapshot counterpart with the same six cases, reading the values from the
        /// SensorSnapshot.
        /// </summary>
        protected override SensorValue GetDataFeedValueForSnapshot(LinuxMemorySensorDefinition definition, short dataFeedId, SensorSnapshot snapshot)
        {
            switch ((DataFeed)dataFeedId)
            {
                case DataFeed.FreeMemoryBytes:
                    return SensorValueFactory.Long.FromValue(snapshot.FreeMemory);
                case DataFeed.FreeMemoryPercentage:
                    return SensorValueFactory.Float.FromValue(snapshot.GetMemoryFreePercent());
                case DataFeed.UsedMemoryBytes:
                    return SensorValueFactory.Long.FromValue(snapshot.UsedMemory);
                case DataFeed.UsedMemoryPercentage:
                    return SensorValueFactory.Float.FromValue(snapshot.GetMemoryUsedPercent());
                case DataFeed.CacheMemoryBytes:
                    return SensorValueFactory.Long.FromValue(snapshot.CacheMemory);
                case DataFeed.CacheMemoryPercentage:
                    return SensorValueFactory.Float.FromValue(snapshot.GetMemoryCachePercent());
                default:
                    throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
            }
        }

        /// <summary>
        /// Builds a new list of six feed definitions on each call. Each DataFeedId here has a
        /// matching case in all four getters, and a feed added here without those cases would throw
        /// ArgumentException when its value is requested.
        /// </summary>
        protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(LinuxMemorySensorDefinition definition)
        {
            return new List<DataFeedDef>
            {
                new DataFeedDef
                {
                    // The enum is cast to short, and the getters cast the short id back, so
                    // DataFeed values must fit in a short. Amount feeds use Long, "MByte", "#,##0"
                    // and UseSpace true, while percentage feeds use Float, "%", "0" and UseSpace
                    // false. Each amount/percentage pair shares a DisplayName and is told apart
                    // only by Description.
                    DataFeedId = (short)DataFeed.FreeMemoryBytes,
                    Description = "Free memory (MB)",
                    DisplayName = "Free memory",
                    Type = DataFeedDefType.Long,
                    UnitOfMeasurement = "MByte",
                    Format = "#,##0",
                    RateUnit = RateUnitEnum.none,
                    UnitAdjustmentFactor = 0,
                    UseSpace = true
                },
                new DataFeedDef
                {
                    DataFeedId = (short)DataFeed.FreeMemoryPercentage,
                    Description = "Free memory %",
                    DisplayName = "Free memory",
                    Type = DataFeedDefType.Float,
                    UnitOfMeasurement = "%",
                    Format = "0",
                    RateUnit = RateUnitEnum.none,
                    UnitAdjustmentFactor = 0,
                    UseSpace = false
                },
                new DataFeedDef
                {
                    DataFeedId = (short)DataFeed.UsedMemoryBytes,
                    Description = "Used memory (MB)",
                    DisplayName = "Used memory",
                    Type = DataFeedDefType.Long,
                    UnitOfMeasurement = "MByte",
                    Format = "#,##0",
                    RateUnit = RateUnitEnum.none,
                    UnitAdjustmentFactor = 0,
                    UseSpace = true
                },
                new DataFeedDef
                {
                    DataFeedId = (short)DataFeed.UsedMemoryPercentage,
                    Description = "Used memory %",
                    DisplayName = "Used memory",
                    Type = DataFeedDefType.Float,
                    UnitOfMeasurement = "%",
                    Format = "0",
                    RateUnit = RateUnitEnum.none,
                    UnitAdjustmentFactor = 0,
                    UseSpace = false
                },
                new DataFeedDef
                {
                    DataFeedId = (short)DataFeed.CacheMemoryBytes,
                    Description = "Cache memory (MB)",
                    DisplayName = "Cache memory",
                    Type = DataFeedDefType.Long,
                    UnitOfMeasurement = "MByte",
                    Format = "#,##0",
                    RateUnit = RateUnitEnum.none,
                    UnitAdjustmentFactor = 0,
                    UseSpace = true
                },
                new DataFeedDef
                {
                    DataFeedId = (short)DataFeed.CacheMemoryPercentage,
                    Description = "Cache memory %",
                    DisplayName = "Cache memory",
                    Type = DataFeedDefType.Float,
                    UnitOfMeasurement = "%",
                    Format = "0",
                    RateUnit = RateUnitEnum.none,
                    UnitAdjustmentFactor = 0,
                    UseSpace = false
                }
            };
        }
    }
}
