/*
 * Turns SQL sensor definitions, results and snapshots into data feed definitions, feed values and
 * JSON log records for the shared sensor server base. A feed id is a position in
 * definition.Fields, so the same id indexes each sample's Values and a storage period's Values.
 * Device-period values average all samples in a result, while the last-value path reads only the
 * final sample. Log records take their type from a status string; log blocks and binaries are not
 * provided.
 */
using System;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using System.Collections.Generic;
using System.Linq;

namespace Garbedor.Infra.Sensor.Sql
{
    public class SensorServer : SensorServerBase<SensorDefinition, SensorSnapshot, SensorResult, StoragePeriodResult>
    {
        /// <summary>
        /// Passes through the count held by the base class's Sensor member.
        /// </summary>
        public int NumberOfCredentialSets
        {
            get { return Sensor.NumberOfCredentialSets; }
        }

        /// <summary>
        /// SensorValueFactory.FromType picks the averaging for the field's type, then averages the
        /// dataFeedId column across every sample in the result.
        /// </summary>
        protected override SensorValue GetDataFeedValueForDevicePeriod(SensorDefinition definition, short dataFeedId, SensorResult result)
        {
            //All samples are in the result, so we can calculate the averages in one place
            return SensorValueFactory.FromType(definition.Fields[dataFeedId].Type).GetAverage(result.Samples.Select(s => s.Values[dataFeedId]));
        }

        protected override SensorValue GetDataFeedValueForStoragePeriod(SensorDefinition definition, short dataFeedId, StoragePeriodResult result)
        {
            // Storage periods already hold one value per feed, so this parses that entry by the
            // field's type without averaging.
            return SensorValueFactory.Parse(definition.Fields[dataFeedId].Type, result.Values[dataFeedId]);
        }

        protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(SensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
        {
            DataFeedDefType type = definition.Fields[dataFeedId].Type;
            List<Sample> samples = result.Samples;

            // Returning Null here keeps the Last() call below from throwing on an empty sample
            // list.
            if (samples.Count == 0)
            {
                return SensorValueWithTimestamp.Null;
            }

            // The list's final element counts as the latest. Its own Timestamp is reported, and
            // periodEndTimeUtc is not used.
            Sample last = samples.Last();

            return SensorValueWithTimestamp.FromSensorValue(last.Timestamp, SensorValueFactory.Parse(type, last.Values[dataFeedId]));
        }

        protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(SensorDefinition definition)
        {
            var feedDef = new List<DataFeedDef>();

            // The counter follows the field's position, so the first field gets id 0 and the third
            // gets id 2, which matches the Values indexing above.
            short i = 0;
            foreach (DataField field in definition.Fields)
            {
                // The field name serves as both description and display name, and no unit is
                // recorded.
                feedDef.Add(new DataFeedDef
                {
                    DataFeedId = i,
                    Description = field.Name,
                    DisplayName = field.Name,
                    Type = field.Type,
                    UnitOfMeasurement = string.Empty
                });

                i++;
            }

            return feedDef;
        }

        public IEnumerable<string> GetLogRecordsForResult(SensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
        {
            // A null result yields an empty list rather than an exception.
            if (result == null)
            {
                return new List<string>();
            }

            List<LogRecord> records = new List<LogRecord>();
            foreach (var sample in result.Samples)
            {
                records.Add(MakeLogRecord(sample));
            }

            // Select is lazy, so each record is serialized to JSON only when the caller enumerates
            // the sequence.
            return records.Select(lr => lr.ToJson());
        }

        public IEnumerable<string> GetLogRecordsForSnapshot(SensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
        {
            // Only the status string is used. The snapshot's contents are ignored, and the
            // timestamp is the current time rather than timestampUtc.
            LogRecord logSnapshot = new LogRecord
            {
                DeviceLogTypeId = GetDeviceLogTypeId(status),
                Message = "Status log",
                TimestampUtc = DateTime.UtcNow,
            };

            return new List<LogRecord> { logSnapshot }.Select(lr => lr.ToJson());
        }

        public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(SensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            //No details available here
            return new List<Tuple<string, string>>();
        }

        public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(SensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            //No details available here
            return new List<Tuple<string, string>>();
        }

        public Tuple<string, string, byte[]> GetBinaryForResult(SensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            // Throws for every detail code and binary id, naming both in the message.
            throw new InvalidOperationException(String.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        public Tuple<string, string, byte[]> GetBinaryForSnapshot(SensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException(String.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        /// <summary>
        /// Whatever the feed id or snapshot, the value is an integer zero.
        /// </summary>
        protected override SensorValue GetDataFeedValueForSnapshot(SensorDefinition definition, short dataFeedId, SensorSnapshot snapshot)
        {
            //Not supported
            return SensorValueFactory.Create(DataFeedDefType.Integer, 0);
        }

        private static LogRecord MakeLogRecord(Sample sample)
        {
            // The record is stamped with the time it is built, not the sample's Timestamp.
            LogRecord result = new LogRecord
            {
                DeviceLogTypeId = GetDeviceLogTypeId(sample.Status),
                Message = "Result log",
                TimestampUtc = DateTime.UtcNow
            };
            return result;
        }

        private static short GetDeviceLogTypeId(string status)
        {
            // Upper-casing makes the match case-insensitive, so "ok" and "Ok" both give Success.
            // Any other text, including an empty string, gives Error.
            if (status.ToUpper() == "OK")
            {
                return (short)DeviceLogType.Success;
            }
            else 
            {
                return (short)DeviceLogType.Error;
            }
        }
    }
}
