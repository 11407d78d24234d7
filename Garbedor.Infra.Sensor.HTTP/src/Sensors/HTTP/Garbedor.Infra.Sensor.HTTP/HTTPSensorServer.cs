/*
 * Turns HTTP sensor results and snapshots into the data feed values, log records and detail blocks
 * that the base class SensorServerBase asks for. Five feeds are declared in
 * GetDataFeedDefinitions, numbered 0 to 4: total time, download time, downloaded bytes, connection
 * time and resolve time. Every GetDataFeedValue method reads them by the same ids, so a new feed
 * has to be added to all of them together. The snapshot log path copies a SensorSnapshot into a
 * SensorResult, so both paths share ComputeLogRecord. The block methods build ErrorInfo,
 * HTTPOverview and HtmlInfo JSON from either source in the same order.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.HTTP
{
  /// <summary>
  /// The generic arguments bind the base class to this sensor's definition, snapshot, result and
  /// storage-period types, and these are the types each override below receives.
  /// </summary>
  public class HTTPSensorServer : SensorServerBase<HTTPSensorDefinition, SensorSnapshot, SensorResult, StoragePeriodResult>
  {
    //implement NumberOfCredentialSets
    public int NumberOfCredentialSets
    {
      get
      {
        // Forwards the count from HTTPSensor instead of keeping its own, so the server and
        // HTTPSensor report the same number.
        return HTTPSensor.NumberOfCredentialSets;
      }
    }

    //implement GetDataFeedValueForDevicePeriod.
    protected override SensorValue GetDataFeedValueForDevicePeriod(HTTPSensorDefinition definition, short dataFeedId, SensorResult result)
    {
      //Unknown dataFeedId, throw exception.
      switch (dataFeedId)
      {
        // Ids match GetDataFeedDefinitions: 0 is total time, 1 download time, 2 bytes, 3
        // connection time and 4 resolve time. Each case wraps the period average from the
        // SensorResult as an integer value.
        case 0:
          return SensorValueFactory.Integer.FromValue(result.TotalTimeAvg);
        case 1:
          return SensorValueFactory.Integer.FromValue(result.DownloadTimeAvg);
        case 2:
          return SensorValueFactory.Integer.FromValue(result.TotalBytesAvg);
        case 3:
          return SensorValueFactory.Integer.FromValue(result.ConnectionTimeAvg);
        case 4:
          return SensorValueFactory.Integer.FromValue(result.ResolveTimeAvg);
        // Any id outside 0 to 4, negative short values included, throws ArgumentException and no
        // value is returned.
        default:
          throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
      }
    }

    //implement GetDataFeedvalueForStoragePeriod.
    protected override SensorValue GetDataFeedValueForStoragePeriod(HTTPSensorDefinition definition, short dataFeedId, StoragePeriodResult result)
    {
      // Uses the same id-to-field mapping as the device-period version, but reads the averages
      // held by a StoragePeriodResult.
      switch (dataFeedId)
      {
        case 0:
          return SensorValueFactory.Integer.FromValue(result.TotalTimeAvg);
        case 1:
          return SensorValueFactory.Integer.FromValue(result.DownloadTimeAvg);
        case 2:
          return SensorValueFactory.Integer.FromValue(result.TotalBytesAvg);
        case 3:
          return SensorValueFactory.Integer.FromValue(result.ConnectionTimeAvg);
        case 4:
          return SensorValueFactory.Integer.FromValue(result.ResolveTimeAvg);
        default:
          throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
      }
    }

    //implement GetLastDataFeedValueForDevicePeriod
    protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(HTTPSensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
    {
      // Returns the most recent single measurement, not an average. All five feeds share
      // result.LastTimestamp as their time, so they report one common instant.
      switch (dataFeedId)
      {
        case 0:
          return SensorValueWithTimestamp.Integer(result.LastTimestamp, result.LastTotalTime);
        case 1:
          return SensorValueWithTimestamp.Integer(result.LastTimestamp, result.LastDownloadTime);
        case 2:
          return SensorValueWithTimestamp.Integer(result.LastTimestamp, result.LastTotalBytes);
        case 3:
          return SensorValueWithTimestamp.Integer(result.LastTimestamp, result.LastConnectionTime);
        case 4:
          return SensorValueWithTimestamp.Integer(result.LastTimestamp, result.LastResolveTime);
        default:
          throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
      }
    }

    //implement GetDataFeedValueForSnapshot.
    protected override SensorValue GetDataFeedValueForSnapshot(HTTPSensorDefinition definition, short dataFeedId, SensorSnapshot snapshot)
    {
      // A snapshot holds only the latest measurement, so each id reads the matching Last field.
      // These values are nullable and are handed to FromValue as they are.
      switch (dataFeedId)
      {
        case 0:
          return SensorValueFactory.Integer.FromValue(snapshot.LastTotalTime);
        case 1:
          return SensorValueFactory.Integer.FromValue(snapshot.LastDownloadTime);
        case 2:
          return SensorValueFactory.Integer.FromValue(snapshot.LastTotalBytes);
        case 3:
          return SensorValueFactory.Integer.FromValue(snapshot.LastConnectionTime);
        case 4:
          return SensorValueFactory.Integer.FromValue(snapshot.LastResolveTime);
        default:
          throw new ArgumentException(string.Format("Unkown dataFeedId {0}", dataFeedId));
      }
    }

    //implement GetDataFeedDefinitions.
    protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(HTTPSensorDefinition definition)
    {
      // Declares the five integer feeds in id order, with times in milliseconds and size in bytes,
      // format 0 (no decimals) and no rate unit. The DataFeedId values here are the keys that all
      // four switch statements above depend on.
      return new List<DataFeedDef>
      {
        new DataFeedDef{ DataFeedId = 0, Description = "Total time", DisplayName = "Total time", Type = DataFeedDefType.Integer, UnitOfMeasurement="ms", Format="0", RateUnit = RateUnitEnum.none, UnitAdjustmentFactor = 0, UseSpace = false },
        new DataFeedDef{ DataFeedId = 1, Description = "Download time", DisplayName = "Download time", Type = DataFeedDefType.Integer, UnitOfMeasurement="ms", Format="0", RateUnit = RateUnitEnum.none, UnitAdjustmentFactor = 0, UseSpace = false },
        new DataFeedDef{ DataFeedId = 2, Description = "Download size (Bytes)", DisplayName = "Download size", Type = DataFeedDefType.Integer, UnitOfMeasurement="Byte", Format="0", RateUnit = RateUnitEnum.none, UnitAdjustmentFactor = 0, UseSpace = false },
        new DataFeedDef{ DataFeedId = 3, Description = "Connection time", DisplayName = "Connection time", Type = DataFeedDefType.Integer, UnitOfMeasurement="ms", Format="0", RateUnit = RateUnitEnum.none, UnitAdjustmentFactor = 0, UseSpace = false },
        new DataFeedDef{ DataFeedId = 4, Description = "Resolve time", DisplayName = "Resolve time", Type = DataFeedDefType.Integer, UnitOfMeasurement="ms", Format="0", RateUnit = RateUnitEnum.none, UnitAdjustmentFactor = 0, UseSpace = false },
      };
    }

    //implement GetLogRecordsForResult
    public IEnumerable<string> GetLogRecordsForResult(HTTPSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
    {
      // A null result yields an empty list, not null, so callers can enumerate the return value
      // without a check.
      if (result == null)
        return new List<string>();
      // ComputeLogRecord yields at most one record, so the list holds zero or one JSON string, and
      // periodEndTimeUtc becomes the record's timestamp.
      LogRecord logRecord = ComputeLogRecord(definition, result, periodEndTimeUtc);
      if (logRecord != null)
        return new List<string>() { logRecord.ToJson() };

      return new List<string>();
    }

    //implement GetLogRecordsForSnapshot
    public IEnumerable<string> GetLogRecordsForSnapshot(HTTPSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
    {
      // Copies the snapshot into a SensorResult so ComputeLogRecord can serve both paths. The
      // averages are filled from the single last measurement, and a missing value becomes 0
      // through GetValueOrDefault (a null LastTotalTime gives TotalTimeAvg 0). The Last fields
      // keep their nulls. The snapshot is dereferenced here, so it must be non-null.
      SensorResult result = new SensorResult
      {
        ResultCode = snapshot.ResultCode,
        ErrorCode = snapshot.ErrorCode,
        ErrorMessage = snapshot.ErrorMessage,

        HttpStatusCode = snapshot.HttpStatusCode,
        ResultMessage = snapshot.ResultMessage,
        TotalTimeAvg = snapshot.LastTotalTime.GetValueOrDefault(),
        DownloadTimeAvg = snapshot.LastDownloadTime.GetValueOrDefault(),
        ConnectionTimeAvg = snapshot.LastConnectionTime.GetValueOrDefault(),
        ResolveTimeAvg = snapshot.LastResolveTime.GetValueOrDefault(),
        TotalBytesAvg = snapshot.LastTotalBytes.GetValueOrDefault(),
        LastTotalTime = snapshot.LastTotalTime,
        LastDownloadTime = snapshot.LastDownloadTime,
        LastConnectionTime = snapshot.LastConnectionTime,
        LastResolveTime = snapshot.LastResolveTime,
        LastTotalBytes = snapshot.LastTotalBytes,
        LastTimestamp = snapshot.LastTimestamp,
        ResponseHeaders = snapshot.ResponseHeaders,
        ResponseBody = snapshot.ResponseBody,
        ResponseContentLength = snapshot.ResponseContentLength      
      };

      // The snapshot's own timestamp, not a period end, is stamped on the record.
      LogRecord logRecord = ComputeLogRecord(definition, result, timestampUtc);
      if (logRecord != null)
        return new List<string>() { logRecord.ToJson() };

      return new List<string>(); 
    }


    /// <summary>
    /// Maps a result to one log record. The result code picks the severity: Detail for OK, Warning
    /// for the three warning codes and Error for the rest. It also picks a message of the form
    /// (Key,arg,...), where each argument is a tag built by LanguageTagHelper. Returns null only
    /// when the input is null.
    /// </summary>
    private LogRecord ComputeLogRecord(HTTPSensorDefinition definition, SensorResult sensorResult, DateTime timestampUtc)
    {
      if (sensorResult == null) return null;
      // Casting an int to an enum accepts any value, so a stored code with no named case reaches
      // the default branch instead of failing here.
      ResultCode resultStatus = (ResultCode)sensorResult.ResultCode;

      //default arguments only computed once
      short severity;
      string dspThresholdValue = string.Empty;
      // The format #,##0 groups thousands and shows no decimals, so an average of 1234 ms is
      // rendered as 1,234 ms.
      string dspTotalTimes = LanguageTagHelper.CreateSensorValueTag(
        SensorValueFactory.Long.FromValue(sensorResult.TotalTimeAvg),
        format: "#,##0",
        unitOfMeasurement: "ms");
      string dspTotalBytes = LanguageTagHelper.CreateSensorValueTag(
        SensorValueFactory.Long.FromValue(sensorResult.TotalBytesAvg),
        format: "#,##0",
        unitOfMeasurement: "Byte");
      string dspMethod = LanguageTagHelper.CreateLiteralTag(definition.Method);
      // The enum is cast to int and formatted with D, so the tag carries the numeric code:
      // HttpStatusCode.NotFound becomes 404, not the name.
      string dspHttpStatusCode = LanguageTagHelper.CreateLiteralTag(((int)sensorResult.HttpStatusCode).ToString("D"));

      //generate cachedMessage
      string cachedMessage;
      switch (resultStatus)
      {
        case ResultCode.OK:
          severity = DeviceLogType.Detail;
          cachedMessage = string.Format("(LogOK,{0},{1},{2},{3})",
            dspMethod,
            dspHttpStatusCode,
            dspTotalTimes,
            dspTotalBytes);
          break;
        // Puts the expected status from the definition next to the status actually received,
        // followed by the result message.
        case ResultCode.UnexpectedHttpResultCode:
          severity = DeviceLogType.Error;
          cachedMessage = string.Format("(LogEU,{0},{1},{2},{3})",
            dspMethod,
            LanguageTagHelper.CreateLiteralTag(((int)definition.ExpectedHttpStatusCode).ToString("D")),
            dspHttpStatusCode,
            LanguageTagHelper.CreateLiteralTag(sensorResult.ResultMessage));
          break;
        // Timeout and connection failures cite the configured URL from the definition and include
        // no response fields.
        case ResultCode.TimeoutError:
          severity = DeviceLogType.Error;
          cachedMessage = string.Format("(LogET,{0},{1})",
              dspMethod,
              LanguageTagHelper.CreateLiteralTag(definition.URL));
          break;
        case ResultCode.HttpConnectionError:
          severity = DeviceLogType.Error;
          cachedMessage = string.Format("(LogEC,{0},{1})",
              dspMethod,
              LanguageTagHelper.CreateLiteralTag(definition.URL));
          break;
        case ResultCode.HttpProtocolError:
          severity = DeviceLogType.Error;
          cachedMessage = string.Format("(LogEP,{0},{1},{2})",
              dspMethod,
              dspHttpStatusCode,
              LanguageTagHelper.CreateLiteralTag(sensorResult.ResultMessage));
          break;
        case ResultCode.HttpException:
          severity = DeviceLogType.Error;
          cachedMessage = string.Format("(LogEE,{0},{1})",
              dspMethod,
              LanguageTagHelper.CreateLiteralTag(sensorResult.ResultMessage));
          break;
        // An invalid URI is reported with the URL alone, without the method.
        case ResultCode.InvalidURI:
          severity = DeviceLogType.Error;
          cachedMessage = string.Format("(LogEI,{0})",
              LanguageTagHelper.CreateLiteralTag(definition.URL));
          break;
        // Hostname lookup failures carry the result message and the error code, without the
        // method.
        case ResultCode.HostnameLookupError:
          severity = DeviceLogType.Error;
          cachedMessage = string.Format("(LogED,{0},{1})",
              LanguageTagHelper.CreateLiteralTag(sensorResult.ResultMessage),
              LanguageTagHelper.CreateLiteralTag(sensorResult.ErrorCode));
          break;
        case ResultCode.ReadCanceled:
          severity = DeviceLogType.Error;
          cachedMessage = string.Format("(LogERC,{0},{1})",
              dspMethod,
              LanguageTagHelper.CreateLiteralTag(sensorResult.ResultMessage));
          break;
        case ResultCode.ReadException:
          severity = DeviceLogType.Error;
          cachedMessage = string.Format("(LogERC,{0},{1})",
              dspMethod,
              LanguageTagHelper.CreateLiteralTag(sensorResult.ResultMessage));
          break;
        // Both pattern outcomes quote the definition's MatchPattern, under separate keys so that a
        // missing match and an unexpected match stay distinguishable.
        case ResultCode.MatchPatternNoMatch:
          severity = DeviceLogType.Error;
          cachedMessage = string.Format("(LogEMP,{0},{1})",
              dspMethod,
              LanguageTagHelper.CreateLiteralTag(definition.MatchPattern));
          break;
        case ResultCode.MatchPatternUnexpectedMatch:
          severity = DeviceLogType.Error;
          cachedMessage = string.Format("(LogEMU,{0},{1})",
              dspMethod,
              LanguageTagHelper.CreateLiteralTag(definition.MatchPattern));
          break;
        // Threshold cases build the threshold tag only inside their own branch and pair the
        // measured average with the configured level. Time levels are shown in ms, byte levels in
        // Byte.
        case ResultCode.TotalTimeTooHighWarning:
          severity = DeviceLogType.Warning;
          dspThresholdValue = LanguageTagHelper.CreateSensorValueTag(
            SensorValueFactory.Long.FromValue(definition.TotalTimeValueTooHighWarningLevel),
            format: "#,##0",
            unitOfMeasurement: "ms");
          cachedMessage = string.Format("(LogWHT,{0},{1},{2})",
              dspMethod,
              dspTotalTimes,
              dspThresholdValue);
          break;
        case ResultCode.TotalTimeTooHighError:
          severity = DeviceLogType.Error;
          dspThresholdValue = LanguageTagHelper.CreateSensorValueTag(
            SensorValueFactory.Long.FromValue(definition.TotalTimeValueTooHighErrorLevel),
            format: "#,##0",
            unitOfMeasurement: "ms");
          cachedMessage = string.Format("(LogEHT,{0},{1},{2})",
              dspMethod,
              dspTotalTimes,
              dspThresholdValue);
          break;
        // Each byte case shows dspTotalBytes next to the level from the definition that the result
        // code names: low or high, warning or error.
        case ResultCode.TotalBytesTooLowWarning:
          severity = DeviceLogType.Warning;
          dspThresholdValue = LanguageTagHelper.CreateSensorValueTag(
            SensorValueFactory.Long.FromValue(definition.TotalBytesValueTooLowWarningLevel),
            format: "#,##0",
            unitOfMeasurement: "Byte");
          cachedMessage = string.Format("(LogWLB,{0},{1},{2})",
              dspMethod,
              dspTotalBytes,
              dspThresholdValue);
          break;
        case ResultCode.TotalBytesTooHighWarning:
          severity = DeviceLogType.Warning;
          dspThresholdValue = LanguageTagHelper.CreateSensorValueTag(
            SensorValueFactory.Long.FromValue(definition.TotalBytesValueTooHighWarningLevel),
            format: "#,##0",
            unitOfMeasurement: "Byte");
          cachedMessage = string.Format("(LogWHB,{0},{1},{2})",
              dspMethod,
              dspTotalBytes,
              dspThresholdValue);
          break;
        case ResultCode.TotalBytesTooLowError:
          severity = DeviceLogType.Error;
          dspThresholdValue = LanguageTagHelper.CreateSensorValueTag(
            SensorValueFactory.Long.FromValue(definition.TotalBytesValueTooLowErrorLevel),
            format: "#,##0",
            unitOfMeasurement: "Byte");
          cachedMessage = string.Format("(LogELB,{0},{1},{2})",
              dspMethod,
              dspTotalBytes,
              dspThresholdValue);
          break;
        case ResultCode.TotalBytesTooHighError:
          severity = DeviceLogType.Error;
          dspThresholdValue = LanguageTagHelper.CreateSensorValueTag(
            SensorValueFactory.Long.FromValue(definition.TotalBytesValueTooHighErrorLevel),
            format: "#,##0",
            unitOfMeasurement: "Byte");
          cachedMessage = string.Format("(LogEHB,{0},{1},{2})",
              dspMethod,
              dspTotalBytes,
              dspThresholdValue);
          break;
        // A code without a case is logged as an Error with the raw numeric code as its only
        // argument, so new codes still produce a record.
        default:
          severity = DeviceLogType.Error;
          cachedMessage = string.Format("(LogE,{0})", LanguageTagHelper.CreateLiteralTag(sensorResult.ResultCode));
          break;
      }
      // Every branch formats a non-empty message, so this test passes for any non-null result. The
      // record keeps the raw int ResultCode, not the enum.
      if (!string.IsNullOrWhiteSpace(cachedMessage))
        return new LogRecord
        {
          DeviceLogTypeId = severity,
          ResultCode = sensorResult.ResultCode,
          Message = cachedMessage,
          TimestampUtc = timestampUtc
        };

      return null;
    }


    //Implement GetLogBlocksForResult
    public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(HTTPSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
    {
      // A null result gives an empty list. Otherwise the blocks are added as (name, JSON) tuples
      // in a fixed order: ErrorInfo, HTTPOverview, HtmlInfo.
      if (result != null)
      {
        List<Tuple<string, string>> blocks = new 
        List<Tuple<string, string>>();

        // ErrorInfo is added only when the code is not OK, so a successful result yields at most
        // two blocks.
        if (result.ResultCode != (int)ResultCode.OK)
        {
          var errorInfo = new ErrorInfoData
          {
            ResultCode = result.ResultCode,
            ErrorCode = result.ErrorCode,
            ErrorMessage = result.ErrorMessage
          };
          blocks.Add(new Tuple<string, string>("ErrorInfo", errorInfo.ToJson()));
        }

        //HTTPOverviewData creation
        var httpOverview = new HTTPOverviewData
        {
          Url = definition.URL,
          LastTimestamp = result.LastTimestamp.ToString(),
          LastTotalTime = result.LastTotalTime.GetValueOrDefault(),
          LastDownloadTime = result.LastDownloadTime.GetValueOrDefault(),
          LastConnectionTime = result.LastConnectionTime.GetValueOrDefault(),
          LastResolveTime = result.LastResolveTime.GetValueOrDefault(),
          LastTotalBytes = result.LastTotalBytes.GetValueOrDefault(),
          HttpStatusCode = Convert.ToInt32(result.HttpStatusCode.ToString("D")),
          ResponseContentLength = result.ResponseContentLength,
          ResultMessage = result.ResultMessage,
          HasResultValues = true,
          TotalTimeAvg = result.TotalTimeAvg,
          DownloadTimeAvg = result.DownloadTimeAvg,
          ConnectionTimeAvg = result.ConnectionTimeAvg,
          ResolveTimeAvg = result.ResolveTimeAvg,
          TotalBytesAvg = result.TotalBytesAvg
        };
        // The overview carries the last single values, with nulls shown as 0, and also the period
        // averages, flagged by HasResultValues true. The status code becomes its number through
        // the D format, so OK gives 200.
        blocks.Add(new Tuple<string, string>("HTTPOverview", httpOverview.ToJson()));

        //Add HtmlInfo block in case of response headers or content
        if (!string.IsNullOrEmpty(result.ResponseHeaders) || !string.IsNullOrEmpty(result.ResponseBody))
        {
          // HtmlInfo is added when either the headers or the body is non-empty, so the other one
          // may still be null or empty inside the block.
          var htmlInfo = new HtmlInfoData
          {
            Headers = result.ResponseHeaders,
            Html = result.ResponseBody
          };
          blocks.Add(new Tuple<string, string>("HtmlInfo", htmlInfo.ToJson()));
        }

        return blocks;
      }

      return new List<Tuple<string, string>>();
    }

    //Implement GetLogBlocksForSnapshot
    public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(HTTPSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
    {
      // Follows GetLogBlocksForResult with the same block order and the same conditions, reading
      // from the snapshot.
      if (snapshot != null)
      {
        List<Tuple<string, string>> blocks = new List<Tuple<string, string>>();

        if (snapshot.ResultCode != (int)ResultCode.OK)
        {
          var errorInfo = new ErrorInfoData
          {
            ResultCode = snapshot.ResultCode,
            ErrorCode = snapshot.ErrorCode,
            ErrorMessage = snapshot.ErrorMessage
          };
          blocks.Add(new Tuple<string, string>("ErrorInfo", errorInfo.ToJson()));
        }

        //HTTPOverviewData creation
        var httpOverview = new HTTPOverviewData
        {
          Url = definition.URL,
          LastTimestamp = snapshot.LastTimestamp.ToString(),
          LastTotalTime = snapshot.LastTotalTime.GetValueOrDefault(),
          LastDownloadTime = snapshot.LastDownloadTime.GetValueOrDefault(),
          LastConnectionTime = snapshot.LastConnectionTime.GetValueOrDefault(),
          LastResolveTime = snapshot.LastResolveTime.GetValueOrDefault(),
          LastTotalBytes = snapshot.LastTotalBytes.GetValueOrDefault(),
          HttpStatusCode = Convert.ToInt32(snapshot.HttpStatusCode.ToString("D")),
          ResponseContentLength = snapshot.ResponseContentLength,
          ResultMessage = snapshot.ResultMessage,
          HasResultValues = false,
          TotalTimeAvg = 0,
          DownloadTimeAvg = 0,
          TotalBytesAvg = 0
        };
        // A snapshot has no period averages, so HasResultValues is false and the averages set here
        // are 0.
        blocks.Add(new Tuple<string, string>("HTTPOverview", httpOverview.ToJson()));

        //Add HtmlInfo block in case of response headers or content
        if (!string.IsNullOrEmpty(snapshot.ResponseHeaders) || !string.IsNullOrEmpty(snapshot.ResponseBody))
        {
          var htmlInfo = new HtmlInfoData
          {
            Headers = snapshot.ResponseHeaders,
            Html = snapshot.ResponseBody
          };
          blocks.Add(new Tuple<string, string>("HtmlInfo", htmlInfo.ToJson()));
        }

        return blocks;
      }

      return new List<Tuple<string, string>>();
    }

    //Implement GetBinaryForResult
    // no binaries available for this sensor
    public Tuple<string, string, byte[]> GetBinaryForResult(HTTPSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
    {
      // Every call throws InvalidOperationException, and the message names the requested detail
      // code and binary ID so the failing request can be identified.
      throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
    }

    //Implement GetBinaryForSnapshot
    // no binaries available for this sensor
    public Tuple<string, string, byte[]> GetBinaryForSnapshot(HTTPSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
    {
      // Behaves like GetBinaryForResult: any binary request for a snapshot throws.
      throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
    }
   }
}
