/*
 * Turns the samples of an external HTTP check into the values, status codes, log records and
 * detail blocks a sensor host asks for. Five feed IDs (total, resolve, connection and download
 * time, and total bytes) are declared once and used by every feed switch, so GetDataFeedDefs and
 * the value methods agree on numbering. Result methods read SensorResult.Samples, a list that may
 * hold several samples, while snapshot methods read the single SensorSnapshot.Sample. Log records
 * and log blocks are built per sample by two private helpers that the result and snapshot entry
 * points share. No state is kept between calls; the class holds only constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.External.Http
{
    public class ExternalHttpSensorServer
    {
        /// <summary>
        /// Feed IDs 0 to 4 key the five data feeds; they appear in GetDataFeedDefs and in each feed
        /// switch, so a changed value must be matched everywhere and alters the ID under which feed
        /// values are known.
        /// </summary>
        private const short FEED_TOTAL_TIME = 0;
        private const short FEED_RESOLVE_TIME = 1;
        private const short FEED_CONNECTION_TIME = 2;
        private const short FEED_DOWNLOAD_TIME = 3;
        /// <summary>
        /// Total bytes is the only feed measured in bytes; the other four are in milliseconds, as
        /// GetDataFeedDefs declares.
        /// </summary>
        private const short FEED_TOTAL_BYTES = 4;

        /// <summary>
        /// Always reports zero credential sets.
        /// </summary>
        public int NumberOfCredentialSets
        {
            get
            {
                return 0;
            }
        }
        /// <summary>
        /// Maps the status text to SensorStatusEnum without regard to case, so "ok" and "OK" both
        /// give Ok; null is treated as empty text and, like any other unmatched text, gives
        /// Unknown.
        /// </summary>
        public short CalculateStatus(SensorDefinition definition, string status, SensorSnapshot snapshot)
        {
            switch ((status ?? string.Empty).ToUpper())
            {
                case "OK":
                    return (short)SensorStatusEnum.Ok;
                case "WARNING":
                    return (short)SensorStatusEnum.Warning;
                case "ERROR":
                    return (short)SensorStatusEnum.Error;
                default:
                    return (short)SensorStatusEnum.Unknown;
            }
        }
        /// <summary>
        /// Averages one feed over all samples of the result; a null Samples list becomes an empty
        /// list, which GetAverageValue answers with an empty string.
        /// </summary>
        public string GetDataFeedValue(SensorDefinition definition, short dataFeedId, SensorResult result)
        {
            return GetAverageValue(result.Samples ?? new List<HeartbeatSensorExternalHttpSample>(), dataFeedId);
        }
        /// <summary>
        /// Picks the per-sample text field for the feed ID and hands those strings to
        /// SensorValueFactory.Average as Integer values, returning the text of its result. An empty
        /// list or a feed ID outside 0 to 4 yields an empty string rather than a null-value marker,
        /// which the single-period branch of GetSubPeriodValues tests with IsNullOrWhiteSpace.
        /// </summary>
        private static string GetAverageValue(List<HeartbeatSensorExternalHttpSample> samples, short dataFeedId)
        {
            if (samples == null || samples.Count == 0)
                return string.Empty;

            switch (dataFeedId)
            {
                case FEED_TOTAL_TIME:
                    // For example, three samples with TotalTime "100", "200" and "300" pass the
                    // list of those three strings to Average.
                    return SensorValueFactory.Average(DataFeedDefType.Integer, samples.Select(s => s.TotalTime).ToList()).ToString();
                case FEED_RESOLVE_TIME:
                    return SensorValueFactory.Average(DataFeedDefType.Integer, samples.Select(s => s.ResolveTime).ToList()).ToString();
                case FEED_CONNECTION_TIME:
                    return SensorValueFactory.Average(DataFeedDefType.Integer, samples.Select(s => s.ConnectionTime).ToList()).ToString();
                case FEED_DOWNLOAD_TIME:
                    return SensorValueFactory.Average(DataFeedDefType.Integer, samples.Select(s => s.DownloadTime).ToList()).ToString();
                case FEED_TOTAL_BYTES:
                    return SensorValueFactory.Average(DataFeedDefType.Integer, samples.Select(s => s.TotalBytes).ToList()).ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns one value per storage period. When at least one sample has StoragePeriodNumber
        /// above zero, samples are grouped by that number and each group averaged; otherwise the
        /// whole result is averaged under key 0. A null or empty sample list gives an empty
        /// dictionary.
        /// </summary>
        public Dictionary<int, string> GetSubPeriodValues(SensorDefinition definition, short dataFeedId, SensorResult result)
        {
            var retVal = new Dictionary<int, string>();
            var samples = result.Samples;
            if (samples != null &&
                samples.Count > 0)
            {
                // Once any period number is positive, every sample is grouped, including those
                // with period 0; e.g. periods 0, 1, 1 and 2 give keys 0, 1 and 2, and key 1
                // averages two samples.
                if (samples.Any(s => s.StoragePeriodNumber > 0))
                {
                    retVal = samples.GroupBy(s => s.StoragePeriodNumber).ToDictionary(g => g.Key, g =>
                    {
                        // A group's value can be an empty string here, for instance for an unknown
                        // feed ID; unlike the single-period branch, such entries are still added.
                        return GetAverageValue(g.ToList(), dataFeedId);
                    });
                }
                else
                {
                    // All period numbers are zero or below, so the samples count as one period; an
                    // empty or whitespace average is left out, keeping the dictionary empty
                    // instead of holding a blank key 0.
                    var v = GetDataFeedValue(definition, dataFeedId, result);
                    if (!string.IsNullOrWhiteSpace(v))
                    {
                        retVal.Add(0, v);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Gives the last raw value of a feed paired with its sample's timestamp, as
        /// SensorValueWithTimestamp text; no averaging happens.
        /// </summary>
        public string GetLastDataFeedValue(SensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
        {
            var samples = result.Samples ?? new List<HeartbeatSensorExternalHttpSample>();

            // A null or empty sample list gives the null-value text with no timestamp.
            if (samples.Count == 0)
                return SensorValueWithTimestamp.Null.ToString();
            else
            {
                // Last() takes the final sample in list order, not the one with the latest
                // TimestampUtc, so the value is the newest only when the list is kept in time
                // order.
                var s = samples.Last();

                switch (dataFeedId)
                {
                    case FEED_TOTAL_TIME:
                        // The raw field text is parsed as an Integer sensor value; the sample's
                        // nullable TimestampUtc is passed as it is.
                        return SensorValueWithTimestamp.FromSensorValue(s.TimestampUtc, SensorValueFactory.Integer.Parse(s.TotalTime)).ToString();
                    case FEED_RESOLVE_TIME:
                        return SensorValueWithTimestamp.FromSensorValue(s.TimestampUtc, SensorValueFactory.Integer.Parse(s.ResolveTime)).ToString();
                    case FEED_CONNECTION_TIME:
                        return SensorValueWithTimestamp.FromSensorValue(s.TimestampUtc, SensorValueFactory.Integer.Parse(s.ConnectionTime)).ToString();
                    case FEED_DOWNLOAD_TIME:
                        return SensorValueWithTimestamp.FromSensorValue(s.TimestampUtc, SensorValueFactory.Integer.Parse(s.DownloadTime)).ToString();
                    case FEED_TOTAL_BYTES:
                        return SensorValueWithTimestamp.FromSensorValue(s.TimestampUtc, SensorValueFactory.Integer.Parse(s.TotalBytes)).ToString();
                }

                // An unknown feed ID gives the null-value text here, whereas GetSnapshotValue
                // throws for the same input.
                return SensorValueWithTimestamp.Null.ToString();
            }
        }
  
        /// <summary>
        /// Returns the snapshot's raw field text for the feed, unparsed. A missing sample gives the
        /// null-value text before the feed ID is checked, so an unknown ID with no sample does not
        /// throw.
        /// </summary>
        public string GetSnapshotValue(HeartbeatSensorExternalHttpDefinitionBase definition, short dataFeedId, SensorSnapshot snapshot)
        {
            var sample = snapshot.Sample;

            if (sample == null)
            {
                return SensorValueFactory.Null.ToString();
            }

            // Starts as the null-value text so a null or empty field leaves it in place.
            string valueToUse = SensorValueFactory.Null.ToString();

            switch (dataFeedId)
            {
                case FEED_TOTAL_TIME:
                    {
                        if (!String.IsNullOrEmpty(sample.TotalTime))
                            valueToUse = sample.TotalTime;
                        break;
                    }
                case FEED_RESOLVE_TIME:
                    {
                        if (!String.IsNullOrEmpty(sample.ResolveTime))
                            valueToUse = sample.ResolveTime;
                        break;
                    }
                case FEED_CONNECTION_TIME:
                    {
                        if (!String.IsNullOrEmpty(sample.ConnectionTime))
                            valueToUse = sample.ConnectionTime;
                        break;
                    }
                case FEED_DOWNLOAD_TIME:
                    {
                        if (!String.IsNullOrEmpty(sample.DownloadTime))
                            valueToUse = sample.DownloadTime;
                        break;
                    }
                case FEED_TOTAL_BYTES:
                    {
                        if (!String.IsNullOrEmpty(sample.TotalBytes))
                            valueToUse = sample.TotalBytes;
                        break;
                    }
                default:
                    // Unlike the other feed methods, an ID outside 0 to 4 is an error here.
                    throw new ArgumentException(string.Format("Unkown dataFeedId {0}", dataFeedId));
            }

            return valueToUse;
        }

        /// <summary>
        /// Describes the five feeds as JSON strings in ID order; all are Integer typed, four in ms
        /// and total bytes in Byte. Each DataFeedId must match the constant the value switches use.
        /// </summary>
        public IEnumerable<string> GetDataFeedDefs(SensorDefinition definition)
        {
            return new List<string>()
            {
                new DataFeedDef
                {
                    DataFeedId = FEED_TOTAL_TIME,
                    Description = "Total time",
                    DisplayName = "Total time",
                    Type = DataFeedDefType.Integer,
                    UnitOfMeasurement = "ms"
                }.ToJson(),
                new DataFeedDef
                {
                    DataFeedId = FEED_RESOLVE_TIME,
                    Description = "Resolve time",
                    DisplayName = "Resolve time",
                    Type = DataFeedDefType.Integer,
                    UnitOfMeasurement = "ms"
                }.ToJson(),
                new DataFeedDef
                {
                    DataFeedId = FEED_CONNECTION_TIME,
                    Description = "Connection time",
                    DisplayName = "Connection time",
                    Type = DataFeedDefType.Integer,
                    UnitOfMeasurement = "ms"
                }.ToJson(),
                new DataFeedDef
                {
                    DataFeedId = FEED_DOWNLOAD_TIME,
                    Description = "Download time",
                    DisplayName = "Download time",
                    Type = DataFeedDefType.Integer,
                    UnitOfMeasurement = "ms"
                }.ToJson(),
                new DataFeedDef
                {
                    DataFeedId = FEED_TOTAL_BYTES,
                    Description = "Total bytes",
                    DisplayName = "Total bytes",
                    Type = DataFeedDefType.Integer,
                    UnitOfMeasurement = "Byte"
                }.ToJson()
            };
        }

        /// <summary>
        /// Builds one JSON log record per sample, skipping samples whose StatusIsChanged flag is
        /// set. A null result or a null or empty sample list gives no records.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForResult(SensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
        {
            if (result == null)
            {
                return new List<string>();
            }

            var samples = result.Samples ?? new List<HeartbeatSensorExternalHttpSample>();

            List<LogRecord> logs;
            if (samples.Count == 0)
                logs = new List<LogRecord>();
            else
            {
                // With isStatusChange false, each remaining sample becomes a record through the
                // shared helper, and periodEndTimeUtc is the fallback time for samples that lack a
                // timestamp.
                logs = samples
                .Where(s => s.StatusIsChanged == false)
                .Select(s => GetLogRecordForSample(definition, s, periodEndTimeUtc, false)).ToList();
            }

            // Select is lazy, so ToJson runs when the caller enumerates the sequence, and again on
            // each further enumeration.
            return logs.Select(lr => lr.ToJson());
        }

        /// <summary>
        /// Builds at most one JSON log record from the snapshot's single sample, with timestampUtc
        /// as the fallback time; no sample means no records.
        /// </summary>
        public IEnumerable<string> GetLogRecordsForSnapshot(SensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
        {
            if (snapshot.Sample == null)
                return new List<string>();
            var logs = new List<LogRecord>() { GetLogRecordForSample(definition, snapshot.Sample, timestampUtc, true) };
            return logs.Select(lr => lr.ToJson());
        }

        /// <summary>
        /// Turns one sample into a LogRecord whose message is a parenthesized, comma-separated
        /// list: a message key first, then literal or value tags. The log type starts from the
        /// sample's Status text, is replaced by the result-code case where that case sets one, and
        /// is finally lowered from Error to Warning for unconfirmed samples.
        /// </summary>
        private LogRecord GetLogRecordForSample(SensorDefinition definition, HeartbeatSensorExternalHttpSample sample, DateTime periodEndTimeUtc, bool isStatusChange)
        {
            short deviceLogTypeId;
            // Status is matched without regard to case, as in CalculateStatus; this level only
            // survives for the OK case and for result codes that reach default, since every other
            // case assigns its own.
            switch ((sample.Status ?? string.Empty).ToUpper())
            {
                case "ERROR":
                    deviceLogTypeId = (short)SensorStatusEnum.Error; break;

                case "WARNING":
                    deviceLogTypeId = (short)SensorStatusEnum.Warning; break;

                case "OK":
                    deviceLogTypeId = (short)SensorStatusEnum.Ok; break;

                default:
                    deviceLogTypeId = (short)SensorStatusEnum.Unknown; break;
            }
            // Both tags are built up front for every sample, whichever case is taken later;
            // totalTimeTag uses format N0, while the threshold tags below use #,##0.
            string totalTimeTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Parse(DataFeedDefType.Integer, sample.TotalTime), "N0", "ms");
            string totalBytesTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Parse(DataFeedDefType.Integer, sample.TotalBytes), "N0", "Byte");
            string valueTag = string.Empty;

            string message = string.Empty;

            // A non-blank checkpoint name adds the suffix CP to the OK-case keys, e.g. LogI
            // becomes LogICP; other keys carry the checkpoint name as an argument instead.
            string checkpointTag = string.IsNullOrWhiteSpace(sample.CheckpointName) ? string.Empty : "CP";
            // The match pattern is read once here and used only by the two pattern-match cases.
            string matchPatternString = definition.GetMatchPatternString();
            Uri definitionUri;
            // TryCreate leaves definitionUri null when the text cannot be parsed, including a null
            // Url, so that outcome falls through to the raw Url text below.
            Uri.TryCreate(definition.Url, UriKind.RelativeOrAbsolute, out definitionUri);
            string url;
            // For an absolute URL only the host goes into the message, leaving out scheme, path
            // and query; a relative or unparsable value is shown as written.
            if (definitionUri != null && definitionUri.IsAbsoluteUri)
                url = LanguageTagHelper.CreateLiteralTag(definitionUri.Host);
            else
                url = LanguageTagHelper.CreateLiteralTag(definition.Url);

            // Assigns an empty ErrorInfo when none is set, so the cases below can read Error.Code
            // and Error.Message without a null check.
            if (sample.Error == null)
                sample.Error = new HeartbeatSensorExternalHttpSample.ErrorInfo();

            // Any ResultCode outside the enum's named values falls to the default case.
            var resultCode = (ExternalHttpResultCodeEnum)sample.ResultCode;
            switch (resultCode)
            {
                case ExternalHttpResultCodeEnum.OK:
                    {
                        // A successful probe that still reports missing data gets an error-type
                        // key with the error code and message, but its log type keeps the level
                        // taken from Status.
                        if (sample.DataIsMissing)
                        {
                            var summary = string.Format("LogE{0}", checkpointTag);
                            message = string.Format("({0},{1},{2},{3},{4})", summary, url, LanguageTagHelper.CreateLiteralTag(sample.Error.Code), LanguageTagHelper.CreateLiteralTag(sample.Error.Message), LanguageTagHelper.CreateLiteralTag(sample.CheckpointName));
                        }
                        else
                        {
                            var summary = string.Format("LogI{0}", checkpointTag);
                            message = string.Format("({0},{1},{2},{3})", summary, url, totalTimeTag, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName));
                        }
                        break;
                    }
                // From here on, each case except default sets its own log type, overriding the
                // Status-based level.
                case ExternalHttpResultCodeEnum.ExecuteProbeError:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogEEP,{0},{1},{2})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName), LanguageTagHelper.CreateLiteralTag(sample.Error.Code));
                        break;
                    }

                case ExternalHttpResultCodeEnum.ExecuteProbeNoResult:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogEEN,{0},{1},{2})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName), LanguageTagHelper.CreateLiteralTag(sample.Error.Code));
                        break;
                    }
                // Threshold cases pair the measured value tag with the configured level from the
                // definition, formatted with #,##0 and the unit; e.g. a TotalTimeTooHighWarning
                // sample reports its total time next to TotalTimeValueTooHighWarningLevel.
                case ExternalHttpResultCodeEnum.TotalTimeTooHighWarning:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Warning;
                        valueTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.TotalTimeValueTooHighWarningLevel), "#,##0", "ms");
                        message = string.Format("(LogWHT,{0},{1},{2})", url, totalTimeTag, valueTag);
                        break;
                    }
                case ExternalHttpResultCodeEnum.TotalTimeTooHighError:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        valueTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.TotalTimeValueTooHighErrorLevel), "#,##0", "ms");
                        message = string.Format("(LogEHT,{0},{1},{2})", url, totalTimeTag, valueTag);
                        break;
                    }
                // The four byte cases follow the same pattern with totalBytesTag and the matching
                // low or high, warning or error level from the definition.
                case ExternalHttpResultCodeEnum.TotalBytesTooLowWarning:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Warning;
                        valueTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.TotalBytesValueTooLowWarningLevel), "#,##0", "Byte");


                        message = string.Format("(LogWLB,{0},{1},{2})", url, totalBytesTag, valueTag);
                        break;
                    }
                case ExternalHttpResultCodeEnum.TotalBytesTooHighWarning:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Warning;
                        valueTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.TotalBytesValueTooHighWarningLevel), "#,##0", "Byte");

                        message = string.Format("(LogWHB,{0},{1},{2})", url, totalBytesTag, valueTag);
                        break;
                    }
                case ExternalHttpResultCodeEnum.TotalBytesTooLowError:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        valueTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.TotalBytesValueTooLowErrorLevel), "#,##0", "Byte");

                        message = string.Format("(LogELB,{0},{1},{2})", url, totalBytesTag, valueTag);
                        break;
                    }
                case ExternalHttpResultCodeEnum.TotalBytesTooHighError:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        valueTag = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.TotalBytesValueTooHighErrorLevel), "#,##0", "Byte");

                        message = string.Format("(LogEHB,{0},{1},{2})", url, totalBytesTag, valueTag);
                        break;
                    }
                // Connection, lookup and HTTP failure cases carry only the URL tag and the
                // checkpoint name.
                case ExternalHttpResultCodeEnum.TcpConnectionTimeout:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogTCPT,{0},{1})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName));
                        break;
                    }

                case ExternalHttpResultCodeEnum.TcpConnectionError:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogTCPE,{0},{1})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName));
                        break;
                    }

                case ExternalHttpResultCodeEnum.DnsLookupError:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogDNS,{0},{1})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName));
                        break;
                    }

                case ExternalHttpResultCodeEnum.HttpReceiveTimeout:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogHTTPR,{0},{1})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName));
                        break;
                    }

                case ExternalHttpResultCodeEnum.HttpProtocolError:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogHTTPP,{0},{1})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName));
                        break;
                    }

                case ExternalHttpResultCodeEnum.HttpError:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogHTTPE,{0},{1})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName));
                        break;
                    }

                case ExternalHttpResultCodeEnum.HttpPostDataError:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogHTTPD,{0},{1})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName));
                        break;
                    }
                // The two pattern-match cases also add the definition's match pattern text as a
                // literal.
                case ExternalHttpResultCodeEnum.PatternMatchNoMatchError:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogPMNM,{0},{1},{2})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName), LanguageTagHelper.CreateLiteralTag(matchPatternString));
                        break;
                    }
                case ExternalHttpResultCodeEnum.PatternMatchUnexpectedMatchError:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogPMUM,{0},{1},{2})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName), LanguageTagHelper.CreateLiteralTag(matchPatternString));
                        break;
                    }
                case ExternalHttpResultCodeEnum.PatternMatchNoRecentDateFound:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogPMRD,{0},{1})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName));
                        break;
                    }
                case ExternalHttpResultCodeEnum.PatternMatchUnexpectedRecentDateFound:
                    {
                        deviceLogTypeId = (short)SensorStatusEnum.Error;
                        message = string.Format("(LogPMUD,{0},{1})", url, LanguageTagHelper.CreateLiteralTag(sample.CheckpointName));
                        break;
                    }
                // Unrecognized result codes keep the Status-based log type and report the error
                // code, error message and checkpoint name.
                default:
                    {
                        message = string.Format("(LogECP,{0},{1},{2},{3})", url, LanguageTagHelper.CreateLiteralTag(sample.Error.Code), LanguageTagHelper.CreateLiteralTag(sample.Error.Message), LanguageTagHelper.CreateLiteralTag(sample.CheckpointName));
                        break;
                    }
            };

            // Applied after the switch so it also lowers levels the cases forced to Error; Warning
            // and Ok levels are left as they are.
            if (sample.Unconfirmed && deviceLogTypeId == (short)SensorStatusEnum.Error)
                deviceLogTypeId = (short)SensorStatusEnum.Warning;

            // Samples without a timestamp are logged at the caller's time: the period end for
            // results, the snapshot time for snapshots.
            var timestampUtc = sample.TimestampUtc.HasValue ? sample.TimestampUtc.Value : periodEndTimeUtc;

            return new LogRecord() { DeviceLogTypeId = deviceLogTypeId, Message = message, TimestampUtc = timestampUtc, ResultCode = sample.ResultCode };
        }

        /// <summary>
        /// Only the last sample of the result is turned into blocks; a null result gives an empty
        /// list, and null or empty samples give one too since LastOrDefault returns null.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(SensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            var retVal = new List<Tuple<string, string>>();

            if (result != null)
            {
                var sample = (result.Samples ?? new List<HeartbeatSensorExternalHttpSample>()).LastOrDefault();
                retVal = GetLogBlocksForSample(definition, sample, blobText);
            }
            return retVal;
        }

        /// <summary>
        /// Same as GetLogBlocksForResult but for the snapshot's single sample; a null snapshot or
        /// sample gives no blocks.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(SensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            var retVal = new List<Tuple<string, string>>();
            if (snapshot != null)
            {
                var sample = snapshot.Sample;
                retVal = GetLogBlocksForSample(definition, sample, blobText);
            }
            return retVal;
        }

        /// <summary>
        /// Builds named JSON blocks for one sample in fixed order: ErrorInfo when the result code
        /// is not OK, then ExternalHTTPOverview always, then up to two HtmlInfo blocks, one from
        /// inline text and one from blob contents fetched through blobText.
        /// </summary>
        private List<Tuple<string, string>> GetLogBlocksForSample(SensorDefinition definition, HeartbeatSensorExternalHttpSample sample, Func<Guid, string> blobText)
        {
            var retVal = new List<Tuple<string, string>>();

            if (sample == null)
            {
                return retVal;
            }

            if (sample.ResultCode != (short)ExternalHttpResultCodeEnum.OK)
            {
                // Without error details the ErrorInfo block still records the result code, with
                // error code 0 and an empty message.
                if (sample.Error == null)
                {
                    var errorInfoData = new ErrorInfoData
                    {
                        ResultCode = sample.ResultCode,
                        ErrorCode = 0,
                        ErrorMessage = string.Empty
                    };
                    retVal.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
                }
                else
                {
                    // Error.Code is cast to int for the block.
                    var errorInfoData = new ErrorInfoData
                    {
                        ResultCode = sample.ResultCode,
                        ErrorCode = (int)sample.Error.Code,
                        ErrorMessage = sample.Error.Message
                    };
                    retVal.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
                }
            }

            // When DataIsMissing is set every measurement is 0 and the text fields are not parsed;
            // otherwise the four times are parsed as Integer and cast to int, and total bytes is
            // parsed as Long and cast to long.
            var externalHttpOveriewData = new ExternalHTTPOverviewData
            {
                TimestampUtc = sample.TimestampUtc,
                DataIsMissing = sample.DataIsMissing,
                TotalTime = sample.DataIsMissing ? 0 : (int)SensorValueFactory.Parse(DataFeedDefType.Integer, sample.TotalTime).GetValue(),
                ConnectionTime = sample.DataIsMissing ? 0 : (int)SensorValueFactory.Parse(DataFeedDefType.Integer, sample.ConnectionTime).GetValue(),
                DownloadTime = sample.DataIsMissing ? 0 : (int)SensorValueFactory.Parse(DataFeedDefType.Integer, sample.DownloadTime).GetValue(),
                ResolveTime = sample.DataIsMissing ? 0 : (int)SensorValueFactory.Parse(DataFeedDefType.Integer, sample.ResolveTime).GetValue(),
                TotalBytes = sample.DataIsMissing ? 0L : (long)SensorValueFactory.Parse(DataFeedDefType.Long, sample.TotalBytes).GetValue(),
                CheckpointName = sample.CheckpointName
            };
            retVal.Add(new Tuple<string, string>("ExternalHTTPOverview", externalHttpOveriewData.ToJson()));

            // Inline headers or body produce an HtmlInfo block when either is non-empty; the other
            // field is copied as it is.
            if (!string.IsNullOrEmpty(sample.ResponseHeaders) ||
                !string.IsNullOrEmpty(sample.ResponseBody))
            {
                var htmlInfoData = new HtmlInfoData
                {
                    Headers = sample.ResponseHeaders,
                    Html = sample.ResponseBody
                };
                retVal.Add(new Tuple<string, string>("HtmlInfo", htmlInfoData.ToJson()));
            }

            // Blob IDs give a separate HtmlInfo block, so a sample with both inline text and blob
            // IDs yields two HtmlInfo blocks; blobText is called once for each ID that is present.
            if (sample.ResponseHeadersBlobId.HasValue || sample.ResponseBodyBlobId.HasValue)
            {
                var htmlInfoData = new HtmlInfoData();
                if (sample.ResponseHeadersBlobId.HasValue)
                    htmlInfoData.Headers = blobText(sample.ResponseHeadersBlobId.Value);
                if (sample.ResponseBodyBlobId.HasValue)
                    htmlInfoData.Html = blobText(sample.ResponseBodyBlobId.Value);
                retVal.Add(new Tuple<string, string>("HtmlInfo", htmlInfoData.ToJson()));
            }

            return retVal;
        }

        /// <summary>
        /// No binaries exist for this sensor; every call throws InvalidOperationException naming
        /// the detail code and binary ID.
        /// </summary>
        public Tuple<string, string, byte[]> GetBinaryForResult(SensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        /// <summary>
        /// Same as GetBinaryForResult: always throws InvalidOperationException.
        /// </summary>
        public Tuple<string, string, byte[]> GetBinaryForSnapshot(SensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }
    }
}
