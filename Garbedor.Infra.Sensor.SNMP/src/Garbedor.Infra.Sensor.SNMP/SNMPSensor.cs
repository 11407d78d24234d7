/*
 * Samples one or two SNMP objects from a device, turns them into a single typed value, and grades
 * it against configured thresholds or enumeration lists. MakeSample drives each cycle: it resolves
 * the host, builds object definitions from the sensor definition, and reads them with retries on
 * timeout. It then combines the readings according to ResultValueOperation, records a sample, and
 * stores status and result code in the shared _state. Every failure is mapped to a ResultCode in
 * one place. Rate calculations keep derived-value objects in _state between calls, so their output
 * depends on earlier cycles. The period methods later aggregate the samples held in _state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Sensor.SNMP
{
    /// <summary>
    /// Registers the sensor under the "SNMP" type with a fixed identifier, declares its assembly
    /// dependencies, and limits it to Windows and Linux hosts.
    /// </summary>
    [AgentSensorType("SNMP", "515BF10C-6117-4E36-AB1A-0DAE2881914D")]
    [Dependencies("System.ComponentModel.Annotations:4.2.1.0,SharpSnmpLib:12.0.0.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
    [OperatingSystem("Windows,Linux")]
    public class SNMPSensor : SensorBase<SNMPSensorDefinition, SensorResult, String, SensorState, Sample>
    {
        /// <summary>
        /// Zero credential sets are expected; the SNMP community string is read from the sensor
        /// definition instead.
        /// </summary>
        internal static int NumberOfCredentialSets
        {
            get { return 0; }
        }

        /// <summary>
        /// Feeds the base class the same zero, so the base class sees no credential sets.
        /// </summary>
        protected override int ExpectedNumberOfCredentialSets
        {
            get { return NumberOfCredentialSets; }
        }

        /// <summary>
        /// Runs one full sampling cycle and always returns the current status and a snapshot, even
        /// when an exception was mapped to an error result. The localTimeOffset argument shifts
        /// every timestamp written during the cycle. Catch blocks run from most specific to the
        /// general Exception. That ordering lets each known SNMP or lookup failure get its own
        /// ResultCode before the fallback SNMPError applies.
        /// </summary>
        public void MakeSample(out string status, out SensorSnapshot snapshot, TimeSpan localTimeOffset)
        {
            try
            {
                // A failed lookup raises AddressNotFoundException, which becomes
                // HostnameLookupError together with the exception's own error code.
                IPAddress ip = DnsLookup.FindIpAddress(_deviceAddress, false);

                // The list holds one definition, or two for Percentage. Results come back in the
                // same order, so index 0 and index 1 stay aligned across both lists.
                var objectDefinitionsList = ParseSnmpObjectDefinition(_definition);
                var results = GetSnmpResults(ip, objectDefinitionsList);

                var valueFromSnmpResults = GetValueFromSnmpResults(objectDefinitionsList, results, localTimeOffset);

                // Check for Invalid Value
                if (valueFromSnmpResults.HasValue)
                {
                    AddSample(new Sample { Value = valueFromSnmpResults.ToString() });
                }

                
                // The sample time is updated even when no sample was added above, so LastTime can
                // move forward while LastValue still shows an older reading.
                _state.LastSampleTime = NullableDateTime.UtcNow(localTimeOffset);

                var status_result = string.Empty;
                ResultCode val_result;
                // Grading uses the combined value, not the raw SNMP strings. The status and code
                // it produces overwrite any earlier result through SetResult with error code 0 and
                // no message.
                CheckForWarningOrError(valueFromSnmpResults, GetResultValueType(), _definition, out status_result, out val_result);

                SetResult(status_result, val_result, 0, string.Empty);
            }
            catch (AddressNotFoundException e)
            {
                // Only the lookup failure passes a non-zero error code. The other handlers pass 0
                // and put the object id or message in the text field.
                SetErrorResult(ResultCode.HostnameLookupError, e.ErrorCode, e.Message);
            }
            catch (ParseObjectArgumentException e)
            {
                SetErrorResult(ResultCode.ObjectIDFormatError, 0, e.Message);
            }
            catch (NoSuchNameException e)
            {
                SetErrorResult(ResultCode.ObjectNotFound, 0, e.ObjectId);
            }
            catch (ResourceUnavailableException e)
            {
                SetErrorResult(ResultCode.ObjectUnavailable, 0, e.ObjectId);
            }
            catch (GenericSnmpException)
            {
                SetErrorResult(ResultCode.GetObjectError, 0, string.Empty);
            }
            catch (SnmpTimeoutException)
            {
                SetErrorResult(ResultCode.TimeoutError, 0, string.Empty);
            }
            catch (Exception exception)
            {
                // Builds one message from the whole inner-exception chain, joined with " -> ". For
                // example, an outer "A" wrapping "B" wrapping "C" gives "A -> B -> C".
                var errorMessage = exception.Message;
                var innerException = exception.InnerException;
                while (innerException != null)
                {
                    errorMessage = errorMessage + " -> " + innerException.Message;
                    innerException = innerException.InnerException;
                }
                SetErrorResult(ResultCode.SNMPError, 0, errorMessage);
            }

            // Read after the try/catch, so it reflects either SetResult on success or
            // SetErrorResult from a handler.
            status = _state.LastSensorStatus;
            snapshot = CalculateSnapshot();
        }

        /// <summary>
        /// Reads each object definition in order and returns one result per definition, possibly
        /// null. Only SnmpTimeoutException is retried. With defaultRetries at 2 there are at most
        /// two attempts, and the second timeout is rethrown to MakeSample. Any other exception
        /// leaves the method at once.
        /// </summary>
        private List<object> GetSnmpResults(IPAddress ipAddress, List<SNMPObjectDefinition> snmpObjectDefinitionList)
        {
            const int defaultRetries = 2;

            var snmpResults = new List<object>();
            var retries = defaultRetries;
            var finished = false;

            while (!finished && retries > 0)
            {
                try
                {
                    // Each attempt re-reads every object from scratch, so results from a timed-out
                    // attempt never mix with the next attempt's.
                    snmpResults.Clear();
                    foreach (var objectDefinition in snmpObjectDefinitionList)
                    {
                        string result;
                        switch (objectDefinition.SNMPOperation)
                        {
                            case SNMPOperationEnum.SingleValue:
                            {
                                // A set Index means a single value is picked from a table walk by
                                // position instead of being fetched with a direct get. The timeout
                                // is configured in seconds and multiplied by 1000 for the library
                                // call.
                                if (objectDefinition.Index != null)
                                {
                                    var resultTable = SnmpLib.GetTable(_definition.Community,
                                        _definition.SNMPTimeout*1000, _definition.SNMPVersion, ipAddress, objectDefinition.ObjectId, objectDefinition.UseFullRange);
                                    result = GetResultSingleValueFromTable(resultTable, objectDefinition.Index.Value);                                    
                                }
                                else
                                {
                                    result = SnmpLib.GetValue(_definition.Community, _definition.SNMPTimeout*1000,  _definition.SNMPVersion, ipAddress, objectDefinition.ObjectId);
                                }

                                // A missing value stays null rather than being converted, and
                                // later steps turn a null first result into a null SensorValue.
                                object objRes = null;
                                if (result != null)
                                {
                                    objRes = SNMPTypeConverter.ConvertType(result, objectDefinition.Type);
                                }
                                    
                                snmpResults.Add(objRes);
                                break;
                            }
                            case SNMPOperationEnum.TableSum:
                            {
                                // Table sums are stored as the raw JSON string of all row values
                                // with no type conversion. GetValueFromSnmpResults deserializes
                                // and sums them later.
                                var resultTable = SnmpLib.GetTable(_definition.Community,
                                    _definition.SNMPTimeout*1000, _definition.SNMPVersion, ipAddress, objectDefinition.ObjectId, objectDefinition.UseFullRange);
                                result = GetResultFromTable(resultTable);
                                snmpResults.Add(result);
                                break;
                            }
                            default:
                                // Any operation other than SingleValue or TableSum aborts the
                                // read. The exception is not a timeout, so it reaches the general
                                // handler and is reported as SNMPError.
                                throw new InvalidOperationException(string.Format("Unknown SNMPOperation {0}", objectDefinition.SNMPOperation));
                        }
                    }

                    finished = true;
                }
                catch (SnmpTimeoutException)
                {
                    retries--;
                    if (retries == 0)
                    {
                        throw; // SNMP Timeout exception from the lowest layer
                    }
                }
            }

            return snmpResults;
        }

        /// <summary>
        /// Gets the result value from a table read from SNMP (uses the index within the resultTable to select the value)
        /// </summary>
        /// <param name="resultTable">The SNMP response, converted to a dictionary</param>
        /// <returns>The result value from the SNMP table or null if the index was out of range</returns>
        private string GetResultSingleValueFromTable(Dictionary<string, string> resultTable, int index)
        {
            // Index counts positions in the dictionary's value enumeration, not keys. For a table
            // of 3 rows, index 2 returns the third value, while index 3 or -1 returns null.
            string result = null;
            if (index >= 0 && index < resultTable.Count)
            {
                result = resultTable.Values.ToList()[index];
            }
            return result;
        }

        /// <summary>
        /// Converts a table read from SNMP (stored in a dictionary) to a Json string.
        /// </summary>
        /// <param name="resultTable">The SNMP response, converted to a dictionary</param>
        /// <returns></returns>
        private string GetResultFromTable(Dictionary<string, string> resultTable)
        {
            // An empty table yields null, which the Simple path treats as no value. Otherwise the
            // row values are serialized as a JSON list of strings.
            var resultList = resultTable.Values.ToList();
            return resultList.Count == 0 ? null : resultList.ToJson();
        }

        /// <summary>
        /// Builds the first object definition from the main fields and, for Percentage only, a
        /// second one from the Second* fields. The second object reuses the first's UseFullRange
        /// flag. Initialize runs on each definition. Any ArgumentException raised while building or
        /// initializing is rethrown as ParseObjectArgumentException, which MakeSample reports as
        /// ObjectIDFormatError.
        /// </summary>
        private List<SNMPObjectDefinition> ParseSnmpObjectDefinition(SNMPSensorDefinition definition)
        {
            try
            {
                var snmpObjectList = new List<SNMPObjectDefinition>();
                snmpObjectList.Add(new SNMPObjectDefinition { ObjectId = GetObjectId(definition), SNMPOperation = definition.SNMPOperation, Index = definition.Index, TypeName = definition.TypeName, UseFullRange = definition.UseFullRange });

                if (UseSecondSnmpObject(definition))
                {
                    snmpObjectList.Add(new SNMPObjectDefinition { ObjectId = definition.SecondObjectId, SNMPOperation = definition.SecondSNMPOperation, Index = definition.SecondIndex, TypeName = definition.SecondTypeName, UseFullRange = definition.UseFullRange});
                }

                foreach (var snmpObject in snmpObjectList)
                {
                    snmpObject.Initialize();
                }

                return snmpObjectList;
            }
            catch (ArgumentException exception)
            {
                throw new ParseObjectArgumentException(exception.Message);
            }
        }

        private string GetObjectId(SNMPSensorDefinition definition)
        {
            // Substitutes the literal "{0}" placeholder. For example, ObjectId "1.2.{0}" with
            // ObjectIdReplace "7" gives "1.2.7". An id without the placeholder is returned
            // unchanged.
            return definition.ObjectId.Replace("{0}", definition.ObjectIdReplace);
        }

        private bool UseSecondSnmpObject(SNMPSensorDefinition definition)
        {
            // Percentage is the only operation that needs a second object; it supplies the part
            // measured against the total. An unlisted operation throws here, before any SNMP
            // traffic.
            switch (definition.ResultValueOperation)
            {
                case ResultValueOperationEnum.Simple:
                    return false;
                case ResultValueOperationEnum.Percentage:
                    return true;
                case ResultValueOperationEnum.Rate:
                    return false;  
                case ResultValueOperationEnum.Enumeration:
                    return false;
                default:
                    throw new InvalidOperationException(string.Format("Unknown ResultValueOperation {0}", definition.ResultValueOperation));
            }
        }

        /// <summary>
        /// Return the type of the resultvalue of the sensor
        /// </summary>
        /// <returns></returns>
        private Type GetResultValueType()
        {
           // Maps the configured ResultValueType to the CLR type used for every conversion of the
           // combined value.
           return DataFeedDef.GetApplicableType(_definition.ResultValueType);         
        }

        /// <summary>
        /// Calculate the resulting value of one or two SNMP values based on the ResultValueOperation.
        /// </summary>
        /// <param name="snmpObjectDefinitionList">The SNMP object definition list with the operations to perform</param>
        /// <param name="snmpResults">Results of SNMP (converted) values</param>
        /// <returns></returns>
        private SensorValue GetValueFromSnmpResults(List<SNMPObjectDefinition> snmpObjectDefinitionList, List<object> snmpResults, TimeSpan localTimeOffset)
        {
            // Combines the per-object results into one SensorValue, assuming snmpResults is
            // index-aligned with the definition list.
            var valueType = GetResultValueType();
            SensorValue returnValue = SensorValueFactory.Null;

            switch (_definition.ResultValueOperation)
            {
                // Simple and Enumeration share this path, and Enumeration values are graded later
                // by CheckForEnumValues. A null first result returns immediately with a null
                // value.
                case ResultValueOperationEnum.Simple:
                case ResultValueOperationEnum.Enumeration:
                    if (snmpResults[0] == null)
                    {
                        return SensorValueFactory.Null;
                    }
                    else
                    {
                        if (snmpObjectDefinitionList[0].SNMPOperation == SNMPOperationEnum.SingleValue)
                        {
                            // TimeSpan is parsed from the string with the invariant culture
                            // because Convert.ChangeType cannot produce a TimeSpan. Every other
                            // type goes through ChangeType.
                            var convertedValue = valueType == typeof(TimeSpan)
                                ? TimeSpan.Parse(snmpResults[0].ToString(), System.Globalization.CultureInfo.InvariantCulture)
                                : Convert.ChangeType(snmpResults[0], valueType);
                            returnValue = SensorValueFactory.Create(_definition.ResultValueType, convertedValue);
                        }
                        else if (snmpObjectDefinitionList[0].SNMPOperation == SNMPOperationEnum.TableSum)
                        {
                            var tableValues = JsonEngine.FromJson<List<string>>(snmpResults[0].ToString());
                            var tableSum = ComputeTableSum(tableValues, valueType);
                            returnValue = SensorValueFactory.Create(_definition.ResultValueType, tableSum);
                        }
                    }
                    break;

                case ResultValueOperationEnum.Percentage:
                    if (snmpResults.Count >= 2)
                    {
                        //values to calculate %
                        double totalValue = 0;
                        double partValue = 0;

                        if (snmpObjectDefinitionList[0].SNMPOperation == SNMPOperationEnum.SingleValue)
                        {
                            totalValue = Convert.ToDouble(snmpResults[0]);
                        }
                        else if (snmpObjectDefinitionList[0].SNMPOperation == SNMPOperationEnum.TableSum)
                        {
                            var tableValues = JsonEngine.FromJson<List<string>>(snmpResults[0].ToString());
                            totalValue = Convert.ToDouble(ComputeTableSum(tableValues, valueType));
                        }

                        if (snmpObjectDefinitionList[1].SNMPOperation == SNMPOperationEnum.SingleValue)
                        {
                            partValue = Convert.ToDouble(snmpResults[1]);
                        }
                        else if (snmpObjectDefinitionList[1].SNMPOperation == SNMPOperationEnum.TableSum)
                        {
                            var tableValues = JsonEngine.FromJson<List<string>>(snmpResults[1].ToString());
                            partValue = Convert.ToDouble(ComputeTableSum(tableValues, valueType));
                        }

                        double perc = 0;
                        // A total of zero or less gives 0 percent. For example, total 200 and part
                        // 50 give 25. The result is then converted to the result type, so an
                        // integer type receives the value rounded by Convert.
                        if (totalValue > 0) // avoid divide by zero...
                        {
                            // % = part over total
                            perc = (partValue / totalValue) * 100; // total => 100%
                        }

                        var convertedValue = Convert.ChangeType(perc, valueType);
                        returnValue = SensorValueFactory.Create(_definition.ResultValueType, convertedValue);
                    }
                    else
                    {
                        returnValue = SensorValueFactory.Null;
                    }
                    break;

                // Rate values come from state-held DerivedValue objects stamped with the current
                // time, so each result depends on readings kept from earlier cycles.
                case ResultValueOperationEnum.Rate:
                    if (snmpResults[0] == null)
                    {
                        returnValue = SensorValueFactory.Null;
                    }
                    else
                    {
                        if (snmpObjectDefinitionList[0].SNMPOperation == SNMPOperationEnum.SingleValue)
                        {
                            // The reading is converted to the object's own configured type, not
                            // the result type, before it goes into the shared DerivedValue.
                            var convertedValue = Convert.ChangeType(snmpResults[0], snmpObjectDefinitionList[0].Type);
                            var appkicableDataFeedDefType = DataFeedDef.GetAppkicableDataFeedDefType(snmpObjectDefinitionList[0].Type);
                            var sensorValue = SensorValueFactory.Create(_definition.ResultValueType, convertedValue);
                            
                            returnValue = _state.DerivedValue.GetDerivedValue(sensorValue, NullableDateTime.UtcNow(localTimeOffset));
                        }
                        else if (snmpObjectDefinitionList[0].SNMPOperation == SNMPOperationEnum.TableSum)
                        {
                            var tableValues = JsonEngine.FromJson<List<string>>(snmpResults[0].ToString());
                            // A table rate is computed per row and summed, with each row tracked
                            // by its position.
                            var tableDerivedValue = ComputeTableSumRate(tableValues, snmpObjectDefinitionList[0].Type, valueType, localTimeOffset);
                            returnValue = SensorValueFactory.Create(_definition.ResultValueType, tableDerivedValue);
                        }
                        else
                        {
                            returnValue = SensorValueFactory.Null;
                        }
                    }
                    break;

                default:
                    // Unknown operations throw ArgumentException. This happens outside
                    // ParseSnmpObjectDefinition, so MakeSample's general handler reports it as
                    // SNMPError.
                    throw new ArgumentException("Unsupported ResultValueOperation");
            }

            return returnValue;
        }

        private object ComputeTableSumRate(List<string> tableValues, Type objectValueType, Type resultValueType, TimeSpan localTimeOffset)
        {
            // Per-row DerivedValue objects are created once, sized to the row count seen on the
            // first call. Rows beyond that count in later cycles contribute 0 to the sum.
            if (_state.DerivedTableValues == null)
            {
                _state.DerivedTableValues = new List<DerivedValue>(tableValues.Count);
                for (var i = 0; i < tableValues.Count; i++)
                {
                    _state.DerivedTableValues.Add(new DerivedValue());
                }
            }

            var result = 0L;
            var timePoint = NullableDateTime.UtcNow(localTimeOffset);
            var appkicableDataFeedDefType = DataFeedDef.GetAppkicableDataFeedDefType(objectValueType);
            for (var i = 0; i < tableValues.Count; i++)
            {
                var derivedValue = 0L;
                // Each row string is converted to the object type and wrapped with the data-feed
                // type that matches it, so the row can be fed to its DerivedValue.
                var convertedValue = Convert.ChangeType(tableValues[i], objectValueType);
                var sensorValue = SensorValueFactory.Create(appkicableDataFeedDefType, convertedValue);
                
                if (i < _state.DerivedTableValues.Count)
                {
                    // The derived value is parsed back as a long. If the text does not parse,
                    // TryParse sets it to 0, so such rows add nothing.
                    long.TryParse(_state.DerivedTableValues[i].GetDerivedValue(sensorValue, timePoint).ToString(), out derivedValue);
                }
                result += derivedValue;
            }

            // The sum is built in long and converted to the result type only at the end.
            return Convert.ChangeType(result, resultValueType);
        }

        private object ComputeTableSum(List<string> tableValues, Type resultValueType)
        {
            // Rows that do not parse as long are skipped. For example, "12", "x" and "30" sum to
            // 42.
            var result = 0L;
            for (var i = 0; i < tableValues.Count; i++)
            {
                long value = 0L;
                if (long.TryParse(tableValues[i], out value))
                {
                    result += value;
                }
            }
            return Convert.ChangeType(result, resultValueType);
        }

        private static void CheckForWarningOrError(SensorValue valueToCheck, Type resultValueType, SNMPSensorDefinition definition, out string status, out ResultCode resultCode)
        {
            // Chooses the grading rule for the operation. Rate differs from Simple only when the
            // value is missing: Rate then always reports UNKNOWN, while Simple with no thresholds
            // configured reports OK.
            switch (definition.ResultValueOperation)
            {
                case ResultValueOperationEnum.Simple:
                case ResultValueOperationEnum.Percentage:
                    CheckForBoundaryValues(valueToCheck, resultValueType, definition, out status, out resultCode);
                    break;

                case ResultValueOperationEnum.Rate:
                    if (valueToCheck.HasValue)
                    {
                        CheckForBoundaryValues(valueToCheck, resultValueType, definition, out status, out resultCode);
                    }
                    else
                    {
                        status = "UNKNOWN";
                        resultCode = ResultCode.OK;
                    }
                    break;

                case ResultValueOperationEnum.Enumeration:
                    CheckForEnumValues(valueToCheck, definition, out status, out resultCode);
                    break;
            
                default:
                    throw new InvalidOperationException(string.Format("Unknown ResultValueOperation {0}.", definition.ResultValueOperation));
            }
        }

        private static void CheckForEnumValues(SensorValue valueToCheck, SNMPSensorDefinition definition, out string status, out ResultCode resultCode)
        {
            int intValue;

            // A value that is not an integer fails with NoIntEnum before any configured lists are
            // checked.
            if (!Int32.TryParse(valueToCheck.ToString(), out intValue))
            {
                status = "ERROR";
                resultCode = ResultCode.NoIntEnum;
                return;
            }

            // With neither enum list configured, any integer is OK.
            if (NoEnumBoundariesSet(definition))
            {
                status = "OK";
                resultCode = ResultCode.OK;
                return;
            }

            var warningEnumValues = GetLevels(definition.WarningLevelEnums);
            var errorEnumValues = GetLevels(definition.ErrorLevelEnums);

            // Looks up the mapped name of the integer so that a configured list can match either
            // the numeric id or the name.
            var lookedUpEnumValueString = EnumMappingLib.GetEnumValue(definition.EnumMapping, intValue);

            // The error list is checked before the warning list, so a value present in both is
            // reported as an error.
            if (ContainsIdOrValue(errorEnumValues, intValue, lookedUpEnumValueString))
            {
                status = "ERROR";
                resultCode = ResultCode.EnumValueError;
                return;
            }

            if (ContainsIdOrValue(warningEnumValues, intValue, lookedUpEnumValueString))
            {
                status = "WARNING";
                resultCode = ResultCode.EnumValueWarning;
                return;
            }

            status = "OK";
            resultCode = ResultCode.OK;
            return;
        }

        private static bool ContainsIdOrValue(List<string> errorLevelEnums, int id, string value)
        {
            // List entries are already lowercased by GetLevels, so the mapped name is lowercased
            // here too. That makes name matching case-insensitive, while ids match as exact
            // strings.
            return (errorLevelEnums.Contains(id.ToString()) || errorLevelEnums.Contains(value.ToLower()));
        }

        private static bool NoEnumBoundariesSet(SNMPSensorDefinition definition)
        {
            return string.IsNullOrEmpty(definition.ErrorLevelEnums) && string.IsNullOrEmpty(definition.WarningLevelEnums);
        }

        private static List<string> GetLevels(string levelsString)
        {
            if (string.IsNullOrEmpty(levelsString))
            {
                return new List<string>();
            }

            // Splits on commas, drops empty entries, and trims and lowercases each one. For
            // example, "Down, 2,,Fail" becomes "down", "2" and "fail".
            var levels = levelsString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var trimmedLevelsList = levels.Select(s => s.Trim().ToLower()).ToList();
            return trimmedLevelsList;
        }

        private static void CheckForBoundaryValues(SensorValue valueToCheck, Type resultValueType, SNMPSensorDefinition definition, out string status, out ResultCode resultCode)
        {
            // With no thresholds configured the value is OK, even if it is missing.
            if (NoBoundariesSet(definition))
            {
                status = "OK";
                resultCode = ResultCode.OK;
                return;
            }

            if (!valueToCheck.HasValue)
            {
                status = "UNKNOWN";
                resultCode = ResultCode.OK;
                return;
            }

            // The value is converted to the result type and then to double, so every threshold is
            // compared as a double.
            var value = Convert.ToDouble(Convert.ChangeType(valueToCheck.GetValue(), resultValueType));

            // Checks run error-low, error-high, warning-low, warning-high, and the first breach
            // wins. Comparisons are strict, so a value equal to a threshold passes. For example,
            // with error-low 10 and warning-low 20, a value of 15 is ValueTooLowWarning, 5 is
            // ValueTooLowError, and 20 is OK.
            if (definition.ValueTooLowErrorLevel.HasValue)
            {
                if (value < (double)definition.ValueTooLowErrorLevel)
                {
                    status = "ERROR";
                    resultCode = ResultCode.ValueTooLowError;
                    return;
                }
            }

            if (definition.ValueTooHighErrorLevel.HasValue)
            {
                if (value > definition.ValueTooHighErrorLevel)
                {
                    status = "ERROR";
                    resultCode = ResultCode.ValueTooHighError;
                    return;
                }
            }

            if (definition.ValueTooLowWarningLevel.HasValue)
            {
                if (value < definition.ValueTooLowWarningLevel)
                {
                    status = "WARNING";
                    resultCode = ResultCode.ValueTooLowWarning;
                    return;
                }
            }

            if (definition.ValueTooHighWarningLevel.HasValue)
            {
                if (value > definition.ValueTooHighWarningLevel)
                {
                    status = "WARNING";
                    resultCode = ResultCode.ValueTooHighWarning;
                    return;
                }
            }

            status = "OK";
            resultCode = ResultCode.OK;
        }

        private static bool NoBoundariesSet(SNMPSensorDefinition definition)
        {
            return (!definition.ValueTooHighErrorLevel.HasValue && !definition.ValueTooHighWarningLevel.HasValue && !definition.ValueTooLowErrorLevel.HasValue && !definition.ValueTooLowWarningLevel.HasValue);
        }

        /// <summary>
        /// Copies the result fields written by the last SetResult or SetErrorResult, together with
        /// the newest stored sample and the last sample time.
        /// </summary>
        private SensorSnapshot CalculateSnapshot()
        {
            var snapshot = new SensorSnapshot
            {
                ResultCode = _state.LastSensorResultCode,
                ErrorCode = _state.LastSensorErrorCode,
                ErrorMessage = _state.LastSensorErrorMessage,
                LastValue = GetLastSensorValueString(),
                LastTime = _state.LastSampleTime
            };

            return snapshot;
        }

        private string GetLastSensorValueString()
        {
            // Returns the value of the newest sample, or null when there are none.
            if ((_state.Samples != null) && (_state.Samples.Count > 0))
            {
                return _state.Samples.Last().Value;
            }
            return null;
        }

        private void SetResult(string status, ResultCode result, int errorCode, string errorMessage)
        {
            _state.LastSensorStatus = status;
            // The result code is stored as a short in state and copied into snapshots and period
            // results.
            _state.LastSensorResultCode = (short)result;
            _state.LastSensorErrorCode = errorCode;
            _state.LastSensorErrorMessage = errorMessage;
            return;
        }

        private void SetErrorResult(ResultCode resultCode, int errorCode, string errorMessage)
        {
            // IgnoreDataNotAvailable turns every mapped failure into UNKNOWN with ErrorIgnored.
            // The original error code and message are still kept.
            if (_definition.IgnoreDataNotAvailable)
            {
                SetResult("UNKNOWN", ResultCode.ErrorIgnored, errorCode, errorMessage);
             }
            else
            {
                SetResult("ERROR", resultCode, errorCode, errorMessage);
            }

        }

        protected override string CalculateStoragePeriodResult(IEnumerable<Sample> samples)
        {
            // Averages the stored sample strings, which are interpreted according to
            // ResultValueType.
            return SensorValueFactory.Average(_definition.ResultValueType, samples.Select(s => s.Value).ToList());
        }

        protected override SensorResult CalculateDevicePeriodResult(SensorState state)
        {
            // The result fields and LastValue come from the latest state, so they describe the
            // last cycle, not the whole period.
            var result = new SensorResult
            {
                ResultCode = state.LastSensorResultCode,
                ErrorCode = state.LastSensorErrorCode,
                ErrorMessage = state.LastSensorErrorMessage,
                LastValue = GetLastSensorValueString(),
                LastTime = state.LastSampleTime,              
            };

            // For Enumeration sensors Avg, Min and Max are left unset; only the other operations
            // get statistics over the samples.
            if (_definition.ResultValueOperation != ResultValueOperationEnum.Enumeration)
            {
                result.Avg = SensorValueFactory.Average(_definition.ResultValueType, state.Samples.Select(s => s.Value).ToList());
                result.Min = SensorValueFactory.Min(_definition.ResultValueType, state.Samples.Select(s => s.Value).ToList());
                result.Max = SensorValueFactory.Max(_definition.ResultValueType, state.Samples.Select(s => s.Value).ToList());
            }
            // Count is the number of samples held in the sensor's own _state.
            result.Count = _state.Samples.Count;

            return result;
        }
    }
}
