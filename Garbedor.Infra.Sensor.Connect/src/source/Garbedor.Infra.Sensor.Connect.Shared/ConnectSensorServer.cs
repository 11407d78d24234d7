namespace Garbedor.Infra.Sensor.Connect
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;

    using Garbedor.Infra.Shared;
    using Garbedor.Infra.Shared.Messaging;
    using Garbedor.Infra.SensorHelper;

    /// <summary>
    /// Represents a sensor server for the Connect sensor.
    /// </summary>
    public class ConnectSensorServer : SensorServerBase<ConnectSensorDefinition, SensorSnapshot, SensorResult, int>
    {
        #region Properties

        /// <summary>
        /// Gets the number of credential sets.
        /// </summary>
        public int NumberOfCredentialSets
        {
            get
            {
                return ConnectSensor.NumberOfCredentialSets;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the data feed definitions of a connect sensor for a specific definition.
        /// </summary>
        /// <param name="definition">Connect sensor definition</param>
        /// <returns>Data feed collection for a connect sensor</returns>
        protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(ConnectSensorDefinition definition)
        {

            // Format "0" writes the port as plain digits without grouping.
            string description = String.Format("Connection time to port {0}", definition.Port.ToString("0"));
            string displayName = "";
            if (definition.ConnectType == (int)ConnectSensorDefinition.ConnectTypeEnum.Tcp)
            {
                displayName = String.Format("Connect to TCP port {0}", definition.Port.ToString("0"));
            }
            else
            {
                displayName = String.Format("Connect to UDP port {0}", definition.Port.ToString("0"));
            }


            // The sensor exposes exactly one feed, id 0. The value methods below ignore
            // dataFeedId, so a second feed would return the same value.
            var def = new List<DataFeedDef>(new[] {
                new DataFeedDef
                {                    
                    DataFeedId = 0,
                    Description = description,
                    DisplayName = displayName,
                    Type = DataFeedDefType.Integer,
                    UnitOfMeasurement = "ms",
                    Format = "#,##0",
                    RateUnit = RateUnitEnum.none,
                    UnitAdjustmentFactor = 0,
                    UseSpace = false
                }});

            return def;
        }

        /// <summary>
        /// Gets the data feed value of a connect sensor for a specific definition, data feed ID and one result from a database table.
        /// </summary>
        /// <param name="definition">Connect sensor definition</param>
        /// <param name="dataFeedId">Data feed ID</param>
        /// <param name="result">One result out of database</param>
        /// <returns>Sensor value for a connect sensor</returns>
        protected override SensorValue GetDataFeedValueForDevicePeriod(ConnectSensorDefinition definition, short dataFeedId, SensorResult result)
        {
            // The value for a period is the truncated average connection time, and it is null when
            // the period had no samples.
            return this.ComputeSensorValue(result.Avg);
        }

        /// <summary>
        /// Gets the data feed value of a connect sensor for a specific definition, data feed ID and one result of a storage period from a database table.
        /// </summary>
        /// <param name="definition">Connect sensor definition</param>
        /// <param name="dataFeedId">Data feed ID</param>
        /// <param name="result">One result out of database</param>
        /// <returns>Sensor value for a connect sensor</returns>
        protected override SensorValue GetDataFeedValueForStoragePeriod(ConnectSensorDefinition definition, short dataFeedId, int result)
        {
            return this.ComputeSensorValue(result);
        }

        ///<summary>
        /// Gets the data feed value of a connect sensor for a specific definition, data feed ID and one result from a database table and the end time of a sensor device.
        /// </summary>
        /// <param name="definition">Connect sensor definition</param>
        /// <param name="dataFeedId">Data feed ID</param>
        /// <param name="result">One result out of database</param>
        /// <param name="periodEndTimeUtc">The period end time of a device</param>
        /// <returns>Sensor value with timestamp</returns>
        protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(ConnectSensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
        {
            // Uses the time of the last attempt stored in the result, not the period end.
            return SensorValueWithTimestamp.Integer(result.LastTime, result.LastValue);
        }

        ///<summary>
        /// Gets the data feed value of a device for a certain snapshot value and data feed ID, the sensor data is comparible for reports.
        /// </summary>
        /// <param name="dataFeedId">Data feed ID</param>
        /// <param name="snapshot">Snapshot</param>
        /// <returns>Sensor value</returns>
        protected override SensorValue GetDataFeedValueForSnapshot(ConnectSensorDefinition definition, short dataFeedId, SensorSnapshot snapshot)
        {
            // A snapshot holds only the last attempt, so its last connection time is reported.
            return ComputeSensorValue(snapshot.LastValue);            
        }

        /// <summary>
        /// Gets the log records of a connect sensor for a specific definition, device address / IP address, result and end time of a device.
        /// </summary>
        /// <param name="definition">Connect sensor definition</param>
        /// <param name="deviceAddress">Device IP address</param>
        /// <param name="result">Sensor result</param>
        /// <param name="periodEndTimeUtc">The period end time of a device</param>
        /// <returns>Sensor value for a connect sensor</returns>
        public IEnumerable<string> GetLogRecordsForResult(ConnectSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
        {
            // A missing result gives no records, not an error.
            if (result == null)
            {
                return new List<string>();
            }

            // Log type is 0 for OK, 1 for warning, 2 for error and 3 for unknown. Type 3 is left
            // only when a case finds no LastValue, and then the message stays null and no record
            // is written.
            short logCode = 3;
            string logMessage = null;
            string connectTimeTag = string.Empty;
            string levelTag = string.Empty;
            string ipAdr = LanguageTagHelper.CreateLiteralTag(GetFriendlyIPDetails(deviceAddress, result.IPAddressResolved));
            string port = LanguageTagHelper.CreateLiteralTag(definition.Port);
            var iResultCode = (ResultCode)result.ResultCode;
            switch (iResultCode)
            {
                case ResultCode.OK:
                    // Without a last value no message is built, so this code writes no record.
                    if (result.LastValue.HasValue)
                    {
                        logCode = 0;
                        // Records for a period show the average connection time, while snapshot
                        // records show the last value.
                        connectTimeTag = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(result.Avg), "#,##0", "ms", RateUnitEnum.none, 0, false);
                        logMessage = string.Format("(LogOK,{0},{1},{2})", ipAdr, port, connectTimeTag);
                    }
                    break;
                case ResultCode.ConnectionTimeWarning:
                    if (result.LastValue.HasValue)
                    {
                        logCode = 1;
                        connectTimeTag = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(result.Avg), "#,##0", "ms", RateUnitEnum.none, 0, false);
                        levelTag = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(definition.ConnectionTimeWarningLevel), "#,##0", "ms", RateUnitEnum.none, 0, false);
                        logMessage = string.Format("(LOGWT,{0},{1},{2},{3})", ipAdr, port, connectTimeTag, levelTag);
                    }
                    break;
                case ResultCode.RetryWarning:
                    if (result.LastValue.HasValue)
                    {
                        logCode = 1;
                        connectTimeTag = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(result.Avg), "#,##0", "ms", RateUnitEnum.none, 0, false);
                        string retryCountTag = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(result.RetryCount), "0", "", RateUnitEnum.none, 0, false);
                        levelTag = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(definition.RetryWarningLevel), "0", "", RateUnitEnum.none, 0, false);
                        logMessage = string.Format("(LOGWR,{0},{1},{2},{3},{4})", ipAdr, port, connectTimeTag, retryCountTag, levelTag);
                    }
                    break;
                case ResultCode.ConnectionTimeError:
                    if (result.LastValue.HasValue)
                    {
                        logCode = 2;
                        connectTimeTag = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(result.Avg), "#,##0", "ms", RateUnitEnum.none, 0, false);
                        levelTag = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(definition.ConnectionTimeErrorLevel), "#,##0", "ms", RateUnitEnum.none, 0, false);
                        logMessage = string.Format("(LOGEH,{0},{1},{2},{3})", ipAdr, port, connectTimeTag, levelTag);
                    }
                    break;
                case ResultCode.RetryError:
                    if (result.LastValue.HasValue)
                    {
                        logCode = 2;
                        connectTimeTag = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(result.Avg), "#,##0", "ms", RateUnitEnum.none, 0, false);
                        string retryCountTag = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(result.RetryCount), "0", "", RateUnitEnum.none, 0, false);
                        levelTag = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(definition.RetryErrorLevel), "0", "", RateUnitEnum.none, 0, false);
                        logMessage = string.Format("(LOGEW,{0},{1},{2},{3},{4})", ipAdr, port, connectTimeTag, retryCountTag, levelTag);
                    }
                    break;
                // No address was resolved, so the configured device address is shown instead of
                // ipAdr.
                case ResultCode.HostnameLookupError:
                    logCode = 2;
                    logMessage = string.Format("(LOGED,{0},{1})", LanguageTagHelper.CreateLiteralTag(deviceAddress), LanguageTagHelper.CreateLiteralTag(result.ErrorCode));
                    break;
                case ResultCode.InvalidIpAddressError:
                    logCode = 2;
                    logMessage = string.Format("(LOGEI,{0})", LanguageTagHelper.CreateLiteralTag(deviceAddress));
                    break;
                case ResultCode.TimeoutError:
                    logCode = 2;
                    logMessage = string.Format("(LOGET,{0},{1})", ipAdr, port);
                    break;
                case ResultCode.ConnectError:
                    logCode = 2;
                    logMessage = string.Format("(LOGEF,{0},{1})", ipAdr, port);
                    break;
                // Any code not named above is logged as an error with the last value and the raw
                // result code, message and error code.
                default:
                    logCode = 2;
                    connectTimeTag = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(result.LastValue), "#,##0", "ms", RateUnitEnum.none, 0, false);
                    logMessage = string.Format("(LOGR,{0},{1},{2},{3},{4},{5})", ipAdr, port, connectTimeTag, LanguageTagHelper.CreateLiteralTag(result.ResultCode), LanguageTagHelper.CreateLiteralTag(result.ErrorMessage), LanguageTagHelper.CreateLiteralTag(result.ErrorCode));
                    break;
            }
            // An empty list means there is nothing to log.
            if (logMessage != null)
            {
                var loginfo = new LogRecord() { DeviceLogTypeId = logCode, ResultCode = result.ResultCode, Message = logMessage, TimestampUtc = periodEndTimeUtc };
                return new List<string> { loginfo.ToJson() };
            }
            else
            {
                return new List<string>();
            }
        }

        ///<summary>
        /// Gets the log records of a sensor device for a certain definition, an IP address, a saved snapshot value, the status and a timestampUtc at the moment when the snapshot was created
        /// </summary>
        /// <param name="definition">Sensor definition</param>
        /// <param name="deviceAddress">IP address</param>
        /// <param name="status">Status</param>
        /// <param name="snapshot">Snapshot</param>
        /// <param name="timestampUtc">Timestamp at the moment of the snapshot creation</param>
        /// <returns>Logging information</returns>
        public IEnumerable<string> GetLogRecordsForSnapshot(ConnectSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
        {
            // A missing snapshot gives no records, not an error.
            if (snapshot == null)
            {
                return new List<string>();
            }

            short logCode;
            string logMessage = null;
            string ipAdr = LanguageTagHelper.CreateLiteralTag(GetFriendlyIPDetails(deviceAddress, snapshot.IPAddressResolved));
            string port = LanguageTagHelper.CreateLiteralTag(definition.Port);
            var iResultCode = (ResultCode)snapshot.ResultCode;

            // The status string selects the log type and the result code selects the message. Any
            // status other than the five below, null included, throws ArgumentException.
            switch (status)
            {
                case "OK":
           
                    logCode = 0;
                    string testStr = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(snapshot.LastValue), "#,##0", "ms", RateUnitEnum.none, 0, false);                                        
                    // The snapshot key is LogSOK, which is separate from LogOK for period results.
                    logMessage = String.Format("(LogSOK,{0},{1},{2})", ipAdr, port, testStr);
                    break;
                case "WARNING":

                    logCode = 1;
                    // Only the retry and connection-time warnings are handled. A WARNING with any
                    // other code leaves the message null and writes no record.
                    switch (iResultCode)
                    {
                        case ResultCode.RetryWarning:
                            testStr = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(snapshot.LastValue), "#,##0", "ms", RateUnitEnum.none, 0, false);
                            string testStr2 = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(snapshot.RetryCount), "0", "", RateUnitEnum.none, 0, false);
                            string testStr3 = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(definition.RetryWarningLevel), "0", "", RateUnitEnum.none, 0, false);
                            // LOGWR takes the same arguments in the same order as in
                            // GetLogRecordsForResult, so keep the two in step.
                            logMessage = String.Format("(LOGWR,{0},{1},{2},{3},{4})", ipAdr, port, testStr, testStr2, testStr3);
                            break;
                        case ResultCode.ConnectionTimeWarning:
                            testStr = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(snapshot.LastValue), "#,##0", "ms", RateUnitEnum.none, 0, false);
                            testStr2 = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(definition.ConnectionTimeWarningLevel), "#,##0", "ms", RateUnitEnum.none, 0, false);
                            logMessage = String.Format("(LOGWT,{0},{1},{2},{3})", ipAdr, port, testStr, testStr2);
                            break;
                    }
                    break;
                case "ERROR":

                    logCode = 2;
                    switch (iResultCode)
                    {
                        case ResultCode.ConnectionTimeError:
                            testStr = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(snapshot.LastValue), "#,##0", "ms", RateUnitEnum.none, 0, false);
                            string testStr2 = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(definition.ConnectionTimeErrorLevel), "#,##0", "ms", RateUnitEnum.none, 0, false);
                            logMessage = String.Format("(LOGEH,{0},{1},{2},{3})", ipAdr, port, testStr, testStr2);
                            break;
                        case ResultCode.RetryError:
                            testStr = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(snapshot.LastValue), "#,##0", "ms", RateUnitEnum.none, 0, false);
                            testStr2 = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(snapshot.RetryCount), "0", "", RateUnitEnum.none, 0, false);
                            string testStr3 = LanguageTagHelper.CreateSensorValueTag(ComputeSensorValue(definition.RetryErrorLevel), "0", "", RateUnitEnum.none, 0, false);
                            logMessage = String.Format("(LOGEW,{0},{1},{2},{3},{4})", ipAdr, port, testStr, testStr2, testStr3);
                            break;
                        case ResultCode.HostnameLookupError:
                            // No address was resolved, so the configured device address and the
                            // lookup error code are shown.
                            logMessage = String.Format("(LOGED,{0},{1})", LanguageTagHelper.CreateLiteralTag(deviceAddress), LanguageTagHelper.CreateLiteralTag(snapshot.ErrorCode));
                            break;
                        case ResultCode.InvalidIpAddressError:
                            logMessage = String.Format("(LOGEI,{0})", LanguageTagHelper.CreateLiteralTag(deviceAddress));
                            break;
                        case ResultCode.TimeoutError:
                            logMessage = String.Format("(LOGET,{0},{1})", ipAdr, port);
                            break;
                        case ResultCode.ConnectError:
                            logMessage = String.Format("(LOGEF,{0},{1})", ipAdr, port);
                            break;
                        default:
                            // Error codes without a case use LOGEC, which carries no connection
                            // time, unlike LOGR for period results.
                            logMessage = String.Format("(LOGEC,{0},{1},{2},{3})", ipAdr, port, LanguageTagHelper.CreateLiteralTag(snapshot.ErrorMessage), LanguageTagHelper.CreateLiteralTag(snapshot.ErrorCode));
                            break;
                    }
                    break;
                case "UNKNOWN":
                // An empty status is handled like UNKNOWN.
                case "":
                    logCode = 3;
                    logMessage = String.Format("(LOGU,{0},{1},{2},{3},{4})", ipAdr, port, LanguageTagHelper.CreateLiteralTag(snapshot.ResultCode), LanguageTagHelper.CreateLiteralTag(snapshot.ErrorMessage), LanguageTagHelper.CreateLiteralTag(snapshot.ErrorCode));
                    break;
                default:
                    throw new ArgumentException("Unexpected status code");
            }
            if (logMessage != null)
            {
                var loginfo = new LogRecord() { DeviceLogTypeId = logCode, ResultCode = snapshot.ResultCode, Message = logMessage, TimestampUtc = timestampUtc };
                return new List<string> { loginfo.ToJson() };
            }
            else
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Get log blocks of a connect sensor for a specific definition, device's IP address, result, last UTC time of device, a data id and a unit of measurament.
        /// </summary>
        /// <param name="definition">Connect sensor definition</param>
        /// <param name="deviceAddress">Device IP address</param>
        /// <param name="result">Sensor result</param>
        /// <param name="periodEndUtc">The last Utc time of a device</param>
        /// <param name="detailCode">Data ID</param>
        /// <param name="blobText">Unit of measurament as text</param>
        /// <param name="blobBinary">Unit of measurament as binary</param>
        /// <returns>Log records with error and sensor overview for the monitoring log</returns>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(ConnectSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            var logItems = new List<Tuple<string, string>>();

            if (result != null)
            {
                // ErrorInfo is added only for a nonzero result code, and it always comes before
                // ConnectOverview.
                if (result.ResultCode != 0)
                {
                    var errorInfo = new ErrorInfoData()
                    {
                        ResultCode = result.ResultCode,
                        ErrorCode = result.ErrorCode,
                        ErrorMessage = result.ErrorMessage
                    };

                    // add error info
                    logItems.Add(new Tuple<string, string>(
                        "ErrorInfo",
                        errorInfo.ToJson()));
                }

                // add ConnectOverview
                var lData = new ConnectOverviewData
                {
                    IPAddressResolved = GetFriendlyIPDetails(deviceAddress, result.IPAddressResolved),
                    LastTime = result.LastTime.ToString(),
                    ConnectTimeLastValue = Convert.ToInt32(result.LastValue ?? 0),
                    HasResultValues = true,
                    ConnectTimeAvg = Convert.ToInt32(result.Avg ?? 0),
                    ConnectTimeMin = Convert.ToInt32(result.Min ?? 0),
                    ConnectTimeMax = Convert.ToInt32(result.Max ?? 0),
                    RetryCount = result.RetryCount
                };

                // Missing values become 0. HasResultValues true marks Min, Max and Avg as real
                // figures for the period.
                logItems.Add(new Tuple<string, string>(
                    "ConnectOverview",
                    lData.ToJson()));

                return logItems;
            }
            return new List<Tuple<string, string>>();
        }

        /// <summary>
        /// Get log blocks of a connect sensor for a specific definition, device's IP address, a snapshot, status, and a utc time.
        /// </summary>
        /// <param name="Definition">Connect sensor definition</param>
        /// <param name="deviceAddress">Device IP address</param>
        /// <param name="status">Status</param>
        /// <param name="snapshot">Snapshot</param>
        /// <param name="timestampUtc">Utc time</param>
        /// <param name="detailCode">Data ID</param>
        /// <param name="blobText">Unit of measuarament as text</param>
        /// <param name="blobBinary">Unit of measurament as binary</param>
        /// <returns>Log records with error and sensor overview for the monitoring log</returns>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(ConnectSensorDefinition Definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (snapshot != null)
            {
                var logItems = new List<Tuple<string, string>>();

                if (snapshot.ResultCode != 0)
                {
                    var errorInfo = new ErrorInfoData()
                    {
                        ResultCode = snapshot.ResultCode,
                        ErrorCode = snapshot.ErrorCode,
                        ErrorMessage = snapshot.ErrorMessage
                    };

                    // add error info
                    logItems.Add(new Tuple<string, string>(
                        "ErrorInfo",
                        errorInfo.ToJson()));
                }

                // add ConnectOverview
                var lData = new ConnectOverviewData
                {
                    IPAddressResolved = GetFriendlyIPDetails(deviceAddress, snapshot.IPAddressResolved),
                    LastTime = timestampUtc.ToString(),
                    ConnectTimeLastValue = snapshot.LastValue,
                    HasResultValues = false,
                    ConnectTimeAvg = 0,
                    ConnectTimeMin = 0,
                    ConnectTimeMax = 0,
                    RetryCount = 0
                };

                // A snapshot has no period figures, so Avg, Min, Max and RetryCount are sent as 0
                // and HasResultValues is false.
                logItems.Add(new Tuple<string, string>(
                    "ConnectOverview",
                    lData.ToJson()));

                return logItems;
            }
            return new List<Tuple<string, string>>();
        }

        /// <summary>
        /// Get binary of a device for a specific definition, device's IP address, result, last UTC time of device, a data id and a unit of measurament.
        /// </summary>
        /// <param name="definition">Connect sensor definition</param>
        /// <param name="deviceAddress">Device IP address</param>
        /// <param name="result">Sensor result</param>
        /// <param name="periodEndUtc">The last Utc time of a device</param>
        /// <param name="detailCode">Data ID</param>
        /// <param name="binaryId">Unit of measurament as binary</param>
        /// <param name="blobText">Unit of measurament as text</param>
        /// <param name="blobBinary">Unit of measurament as binary</param>
        /// <returns>No binary available</returns>
        public Tuple<string, string, byte[]> GetBinaryForResult(ConnectSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            // This sensor stores no binaries, so any request for one throws.
            throw new InvalidOperationException(String.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        /// <summary>
        /// Gets the binary (content, filename, content type) of a data item.
        /// </summary>
        /// <param name="definition">Sensor definition</param>
        /// <param name="deviceAddress">Device address</param>
        /// <param name="status">Final snapshot status</param>
        /// <param name="snapshot">Snapshot result</param>
        /// <param name="timestampUtc">Timestamp of the snapshot</param>
        /// <param name="detailCode">Detail code</param>
        /// <param name="binaryId">Binary ID</param>
        /// <param name="blobText">Function to get a blob text by ID</param>
        /// <param name="blobBinary">Function to get a blob binary by ID</param>
        public Tuple<string, string, byte[]> GetBinaryForSnapshot(ConnectSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            // Snapshots have no binaries either, so any request throws.
            throw new InvalidOperationException(String.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gets address and IP address resolved of a device
        /// </summary>
        /// <param name="host">Address/URL of a device</param>
        /// <param name="ipAddressResolved">IP address of a device</param>
        /// <returns></returns>
        private string GetFriendlyIPDetails(string host, string ipAddressResolved)
        {
            // Examples: host "h" and resolved "a" give "h [a]". Equal values give "h" once. If one
            // is empty, the other is returned alone, and if both are empty the result is an empty
            // string.
            string details = string.Empty;
            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(ipAddressResolved))
            {
                if (host == ipAddressResolved)
                {
                    details = host;
                }
                else
                {
                    details = host + " [" + ipAddressResolved + "]";
                }
            }
            else if (!string.IsNullOrEmpty(ipAddressResolved))
            {
                details = ipAddressResolved;
            }
            else if (!string.IsNullOrEmpty(host))
            {
                details = host;
            }
            return details;
        }

        /// <summary>
        /// Computes a sensor value by an integer value
        /// </summary>
        /// <param name="value">Integer value</param>
        /// <returns>Sensor value</returns>
        private SensorValue ComputeSensorValue(int? value)
        {
            // All values of this sensor are whole numbers, either milliseconds or retry counts.
            return SensorValueFactory.Integer.FromValue(value);
        }

        #endregion
    }
}
