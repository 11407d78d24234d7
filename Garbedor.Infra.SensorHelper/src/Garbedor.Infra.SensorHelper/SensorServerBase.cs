using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.SensorHelper
{
    /// <summary>
    /// Base for sensor server classes. The public methods turn the values from the abstract
    /// per-feed hooks into strings through SensorValue.ToString.
    /// </summary>
    public abstract class SensorServerBase<TDefinition, TSnapshot, TSensorResult, TStoragePeriodResult>
        where TSensorResult : SensorResultBase<TStoragePeriodResult>
    {
        /// <summary>
        /// To determine a value from a full snapshot of a device check.
        /// Note: It is not mandatory to override this method in case a sensor does not have multiple readings in a single check.
        /// </summary>
        /// <param name="definition">The sensor's definition</param>
        /// <param name="dataFeedId">The data feed ID for which to determine the value</param>
        /// <param name="snapshot">The snapshot data of the device check</param>
        /// <returns>The data feed value as SensorValue</returns>
        protected abstract SensorValue GetDataFeedValueForSnapshot(TDefinition definition, short dataFeedId, TSnapshot snapshot);

        /// <summary>
        /// Returns the sensor's data feed definitions
        /// </summary>
        /// <param name="definition">The sensor's definition</param>
        /// <returns>A collection of DataFeedDef objects representing the sensor's data feed definitions</returns>
        protected abstract IEnumerable<DataFeedDef> GetDataFeedDefinitions(TDefinition definition);

        /// <summary>
        /// To determine a value from a minute check (aka. finest granularity on device level).
        /// </summary>
        /// <param name="definition">The sensor's definition</param>
        /// <param name="dataFeedId">The data feed ID for which to determine the value</param>
        /// <param name="result">The check's result</param>
        /// <returns>The data feed value as SensorValue</returns>
        protected abstract SensorValue GetDataFeedValueForDevicePeriod(TDefinition definition, short dataFeedId, TSensorResult result);

        /// <summary>
        /// To determine a value from a minute check (aka. finest granularity on device level).
        /// </summary>
        /// <param name="definition">The sensor's definition</param>
        /// <param name="dataFeedId">The data feed ID for which to determine the value</param>
        /// <param name="result">The check's result</param>
        /// <returns>The data feed value as SensorValue</returns>
        protected abstract SensorValue GetDataFeedValueForStoragePeriod(TDefinition definition, short dataFeedId, TStoragePeriodResult result);

        /// <summary>
        /// Optional method to determine the value within device check period for the last event that occurred.
        /// If not implemented, periodEndTime value will be used
        /// </summary>
        /// <param name="definition">The sensor's definition</param>
        /// <param name="dataFeedId">The data feed ID for which to determine the value</param>
        /// <param name="result">The check's result</param>
        /// <param name="periodEndTimeUtc">UTC datetime for check end time</param>
        /// <returns>The data feed value as SensorValueWithTimestamp</returns>
        protected abstract SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(TDefinition definition, short dataFeedId, TSensorResult result, DateTime periodEndTimeUtc);

        /// <summary>
        /// Returns the definitions of the sensor's data feeds as collection of serialized DataFeedDef objects
        /// </summary>
        /// <param name="definition">The sensor's definition</param>
        /// <returns>A collection of serialized DataFeedDef objects representing the sensor's data feed definitions</returns>
        public IEnumerable<string> GetDataFeedDefs(TDefinition definition)
        {
            // Select is deferred, so ToJson runs only when the caller enumerates the result.
            return this.GetDataFeedDefinitions(definition).Select(d => d.ToJson());
        }

        /// <summary>
        /// To calculate the status of a sensor check given its check status
        /// </summary>
        /// <param name="definition">The sensor's definition</param>
        /// <param name="status">The status</param>
        /// <param name="snapshot">The device check snapshot</param>
        /// <returns>A code value corresponding to the check status</returns>
        public virtual Int16 CalculateStatus(TDefinition definition, string status, TSnapshot snapshot)
        {
            // Any status that matches none of the three constants, including null, maps to
            // SERVER_RESULT_UNKNOWN.
            switch (status)
            {
                case Constants.SENSOR_RESULT_OK:
                    return Constants.SERVER_RESULT_OK;
                case Constants.SENSOR_RESULT_WARNING:
                    return Constants.SERVER_RESULT_WARNING;
                case Constants.SENSOR_RESULT_ERROR:
                    return Constants.SERVER_RESULT_ERROR;
                default:
                    return Constants.SERVER_RESULT_UNKNOWN;

            }
        }

        /// <summary>
        /// Obtains a data feed value from a minute check only.
        /// </summary>
        /// <param name="definition">The sensor's definition</param>
        /// <param name="dataFeedId">The data feed ID for which the value is to be obtained</param>
        /// <param name="result">The check's result</param>
        /// <returns>The value of the data feed given its ID as a string</returns>
        public string GetDataFeedValue(TDefinition definition, short dataFeedId, TSensorResult result)
        {
            return this.GetDataFeedValueForDevicePeriod(definition, dataFeedId, result).ToString();
        }

        /// <summary>
        /// Gets the last data feed value for device period.
        /// </summary>
        /// <param name="definition">The definition.</param>
        /// <param name="dataFeedId">For data feed identifier.</param>
        /// <param name="result">The result.</param>
        /// <param name="periodEndTimeUtc">The period end time UTC.</param>
        /// <returns>System.String.</returns>
        public string GetLastDataFeedValue(TDefinition definition, short dataFeedId, TSensorResult result, DateTime periodEndTimeUtc)
        {
            return this.GetLastDataFeedValueForDevicePeriod(definition, dataFeedId, result, periodEndTimeUtc).ToString();
        }

        /// <summary>
        /// Collects intermediate data feed values from a minute check to populate and optimize parent periods (5 min. and 1 hour)
        /// </summary>
        /// <param name="definition">The sensor's definition</param>
        /// <param name="dataFeedId">The data feed ID</param>
        /// <param name="result">The check result</param>
        /// <returns>Dictionary of minutes and values</returns>
        public Dictionary<int, string> GetSubPeriodValues(TDefinition definition, short dataFeedId, TSensorResult result)
        {
            // Per-storage-period results take precedence over the single device-period value.
            // Result must not be null.
            if(result.StoragePeriodResults != null && result.StoragePeriodResults.Any())
            {
                // Keys are taken from StoragePeriodResults as they are. Every period gets an entry
                // here, even one whose value has no HasValue, unlike the fallback below.
                return result.StoragePeriodResults.ToDictionary(p => p.Key, p => this.GetDataFeedValueForStoragePeriod(definition, dataFeedId, p.Value).ToString());
            }
            else
            {
                // Fallback for checks without storage periods: the whole device period is reported
                // under key 0.
                var dict = new Dictionary<int, string>();
                var devicePeriodValue = GetDataFeedValueForDevicePeriod(definition, dataFeedId, result);
                // A device period without a value yields an empty dictionary rather than an entry.
                if (devicePeriodValue.HasValue)
                {
                    dict.Add(0, devicePeriodValue.ToString());
                }
                return dict;
            }            
        }

        /// <summary>
        /// Gets the data feed value within a device check snapshot.
        /// </summary>
        /// <param name="definition">The definition.</param>
        /// <param name="dataFeedId">For data feed identifier.</param>
        /// <param name="snapshot">The snapshot.</param>
        /// <returns>System.String.</returns>
        public string GetSnapshotValue(TDefinition definition, short dataFeedId, TSnapshot snapshot)
        {
            return this.GetDataFeedValueForSnapshot(definition, dataFeedId, snapshot).ToString();
        }
    }
}
