/*
 * Samples one WMI query per call to MakeSample and records the outcome in the shared sensor state.
 * MakeSample builds a scope through ManagementScopeFactory and runs the query. Depending on
 * WMIMode, it turns the result set into a count, an exists flag, a percentage of two properties,
 * or the value of a named property, then adds a Sample and marks the state OK. Every outcome,
 * including failures and threshold breaches, goes through SetResult, which overwrites status,
 * result code, error code and message, so the last SetResult call in a run decides them.
 * CalculateDevicePeriodResult, CalculateStoragePeriodResult and CalculateSnapshot later read the
 * samples and those fields back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;


namespace Garbedor.Infra.Sensor.WMI
{
    [AgentSensorType("WMI", "AC5F26A9-B76F-49C3-8CC5-55184EEFDC88", 0)]
    [Dependencies("System.ComponentModel.Annotations:4.2.1.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
    [OperatingSystem("Windows")]
    public class WMISensor : SensorBase<WMISensorDefinition, SensorResult, string, SensorState, Sample>
    {
        /// <summary>
        /// One credential set is expected, and MakeSample reads only index 0 of _credentials.
        /// </summary>
        internal static int NumberOfCredentialSets => 1;

        protected override int ExpectedNumberOfCredentialSets => NumberOfCredentialSets;

        /// <summary>
        /// status receives LastSensorStatus at the end of the run, and snapshot is built from the
        /// state at that point, so after a failure it still shows the last value of earlier
        /// samples. localTimeOffset is used only when stamping LastSampleTime on the paths that add
        /// a sample.
        /// </summary>
        public void MakeSample(out string status, out SensorSnapshot snapshot, TimeSpan localTimeOffset)
        {

            // These reads sit before the try block, so an exception here leaves MakeSample instead
            // of being turned into a result code.
            var username = _credentials[0].Item1;
            var password = _credentials[0].Item2;


            var deviceAddress = _deviceAddress;

            // A null or empty namespace falls back to root\cimv2.
            var wmiNamespace = (!string.IsNullOrEmpty(_definition.WMINamespace))
                ? _definition.WMINamespace
                : @"root\cimv2";

            // A leading backslash is dropped because CreateManagementScope already puts one
            // between machine and namespace; for example, \root\cimv2 becomes root\cimv2, giving
            // \\host\root\cimv2 instead of a doubled separator.
            if (wmiNamespace.StartsWith(@"\"))
            {
                wmiNamespace = wmiNamespace.Substring(1);
            }

            // A null authentication level in the definition means AuthenticationLevel.Default.
            var authLevel = _definition.WMIAuthenticationLevel ?? AuthenticationLevel.Default;
            try
            {
                // GetWmiQuery may first fill in {0} placeholders, and an ObjectQuery built from a
                // plain string is treated as WQL.
                var wmiQuery = new ObjectQuery(GetWmiQuery(_definition));

                var wmiNamespaceScope = ManagementScopeFactory.CreateManagementScope(deviceAddress, authLevel, username, password, wmiNamespace);
                var searcher = new ManagementObjectSearcher(wmiNamespaceScope, wmiQuery);

                // Get runs the query; both this call and the later enumeration of its results can
                // throw ManagementException, which is handled below.
                var wmiResult = searcher.Get();
                WMIMeasuredData measuredData;


                // WMIMode is compared after ToUpper, so count, Count and COUNT all select this
                // branch. A mode matching none of COUNT, EXISTS or PERCENT falls through to the
                // property branch at the end, and a null mode throws and ends as UnknownError.
                if (_definition.WMIMode.ToUpper() == "COUNT")
                {
                    // The measurement is the number of returned objects. An empty result gives 0
                    // and is still stored as a valid sample, so thresholds apply; for example,
                    // ValueTooLowErrorLevel 1 turns zero matches into ValueTooLowError.
                    List<ManagementObject> objList = wmiResult.Cast<ManagementObject>().ToList();

                    int value = 0;

                    if (objList != null)
                    {
                        value = objList.Count();
                    }

                    measuredData = new WMIMeasuredData(CimType.SInt32, value);

                    AddSample(new Sample
                    {
                        Value = SensorValueFactory.Create(_definition.ResultValueType, measuredData.Value).ToString()
                    });
                    // SetResult runs before CheckForWarningOrError so that a threshold breach can
                    // replace the OK set here.
                    SetResult("OK", ResultCode.OK, 0, string.Empty);
                    _state.LastSampleTime = NullableDateTime.UtcNow(localTimeOffset);

                    CheckForWarningOrError(measuredData);
                }
                else if (_definition.WMIMode.ToUpper() == "EXISTS")
                {
                    // Only whether at least one object came back matters; no property is read.
                    var queryResults = wmiResult.Cast<ManagementObject>().ToList();

                    bool value = false;

                    if (queryResults.FirstOrDefault() != null)
                    {

                        value = true;

                    }

                    // Tagged Boolean, which CheckForWarningOrError skips, so EXISTS results never
                    // produce threshold warnings or errors.
                    measuredData = new WMIMeasuredData(CimType.Boolean, value);

                    // The bool is first converted with Convert.ChangeType to the CLR type that
                    // DataFeedDef.GetApplicableType gives for the configured result type, and only
                    // then formatted by SensorValueFactory.
                    AddSample(new Sample
                    {
                        Value = SensorValueFactory.Create(_definition.ResultValueType, Convert.ChangeType(measuredData.Value, DataFeedDef.GetApplicableType(_definition.ResultValueType))).ToString()
                    });
                    SetResult("OK", ResultCode.OK, 0, string.Empty);
                    _state.LastSampleTime = NullableDateTime.UtcNow(localTimeOffset);

                    CheckForWarningOrError(measuredData);

                }
                else if (_definition.WMIMode.ToUpper() == "PERCENT")
                {
                    // Only the first returned object is used, and any further objects are ignored.
                    ManagementObject queryResult = wmiResult.Cast<ManagementObject>().ToList().FirstOrDefault();

                    if (queryResult != null)
                    {
                        List<PropertyData> lstPropertyData = queryResult.Properties.Cast<PropertyData>().ToList();

                        // Two properties are needed: the first is the part and the second is the
                        // whole, taken in the order the Properties collection enumerates them.
                        if (lstPropertyData.Count > 1)
                        {

                            PropertyData property1 = null;
                            PropertyData property2 = null;




                            if (lstPropertyData[0] != null)
                            {
                                property1 = lstPropertyData[0];
                            }


                            if (lstPropertyData[1] != null)
                            {
                                property2 = lstPropertyData[1];
                            }

                            if (property1 != null && property2 != null)
                            {
                                var value1 = Convert.ToDouble(property1.Value);
                                var value2 = Convert.ToDouble(property2.Value);

                                var percentuage = (float)0;

                                // A zero whole leaves the percentage at 0 instead of dividing;
                                // otherwise, for example, 25 of 200 gives (25 / 200) * 100 = 12.5.
                                if (value2 != 0)
                                {
                                    percentuage = Convert.ToSingle((value1 / value2) * 100);

                                }

                                // Tagged Real32, so the percentage goes through the threshold
                                // checks.
                                measuredData = new WMIMeasuredData(CimType.Real32, percentuage);


                                AddSample(new Sample
                                {
                                    Value = SensorValueFactory.Create(_definition.ResultValueType, Convert.ChangeType(measuredData.Value, DataFeedDef.GetApplicableType(_definition.ResultValueType))).ToString()
                                });
                                SetResult("OK", ResultCode.OK, 0, string.Empty);
                                _state.LastSampleTime = NullableDateTime.UtcNow(localTimeOffset);

                                CheckForWarningOrError(measuredData);
                            }
                            else
                            {
                                // Reached only when one of the first two list entries is null;
                                // this branch reports error code 1.
                                SetResult("ERROR", ResultCode.ValuePropertyNotFound, 1, string.Empty);
                            }

                        }
                        else
                        {
                            // A result object with fewer than two properties cannot form a ratio.
                            SetResult("ERROR", ResultCode.PercentQueryNotEnoughValues, 0, string.Empty);
                        }

                    }
                    else
                    {
                        // With IgnoreWMIDataNotAvailable set, an empty result keeps status OK with
                        // ResultCode.ErrorIgnored. The previous LastSensorResultCode is read
                        // before SetResult overwrites it and is kept as the error code. No sample
                        // is added and LastSampleTime is unchanged.
                        if (_definition.IgnoreWMIDataNotAvailable)
                        {
                            SetResult("OK", ResultCode.ErrorIgnored, _state.LastSensorResultCode, String.Empty);
                        }
                        else
                        {
                            SetResult("ERROR", ResultCode.WMIQueryNoResults, 0, string.Empty);

                        }
                    }


                }
                else
                {
                    // Property mode reads WMIValueProperty from the first returned object.
                    ManagementObject queryResult = wmiResult.Cast<ManagementObject>().ToList().FirstOrDefault();

                    if (queryResult != null)
                    {
                        List<PropertyData> prop = queryResult.Properties.Cast<PropertyData>().ToList();

                        // Property names are matched without regard to case by lowercasing both
                        // sides.
                        if (prop.Exists(x => x.Name.ToLower() == _definition.WMIValueProperty.ToLower()))
                        {

                            PropertyData prop2 = prop.Where(x => x.Name.ToLower() == _definition.WMIValueProperty.ToLower())
                                .SingleOrDefault();


                            // On a type mismatch, CheckForCorrectDataType records the ERROR result
                            // itself, so no sample is added and nothing else is set here.
                            if (CheckForCorrectDataType(prop2.Type, _definition.ResultValueType))
                            {
                                // The value keeps its WMI type, so thresholds are applied only if
                                // that type is numeric.
                                measuredData = new WMIMeasuredData(prop2.Type, prop2.Value);

                                AddSample(new Sample
                                {
                                    Value = SensorValueFactory.Create(_definition.ResultValueType, measuredData.Value).ToString()
                                });
                                SetResult("OK", ResultCode.OK, 0, string.Empty);
                                _state.LastSampleTime = NullableDateTime.UtcNow(localTimeOffset);

                                CheckForWarningOrError(measuredData);
                            }
                        }
                        else
                        {
                            SetResult("ERROR", ResultCode.ValuePropertyNotFound, 0, string.Empty);
                        }
                    }
                    else
                    {
                        // An empty result is handled the same way as in PERCENT mode.
                        if (_definition.IgnoreWMIDataNotAvailable)
                        {
                            SetResult("OK", ResultCode.ErrorIgnored, _state.LastSensorResultCode, String.Empty);
                        }
                        else
                        {
                            SetResult("ERROR", ResultCode.WMIQueryNoResults, 0, string.Empty);

                        }
                    }
                }


            }
            catch (ManagementException me)
            {
                // Access denied gets its own result code without a message. Other WMI failures
                // keep the ManagementStatus value as error code, together with the exception
                // message.
                if (me.ErrorCode == ManagementStatus.AccessDenied)
                {

                    SetResult("ERROR", ResultCode.AccessDeniedError, 0, string.Empty);
                }
                else
                {
                    SetResult("ERROR", ResultCode.WMIQueryError, (int)me.ErrorCode, me.Message);
                }
            }
            catch (Exception ex)
            {
                // Any other exception becomes UnknownError with the exception message. This
                // includes the ArgumentException from CheckForCorrectDataType and conversion
                // failures.
                SetResult("ERROR", ResultCode.UnknownError, 0, ex.Message);

            }


            // Read after all SetResult calls, so status reflects the final outcome, including any
            // threshold override.
            status = _state.LastSensorStatus;
            snapshot = CalculateSnapshot();



        }



        /// <summary>
        /// Returns true only when the WMI type is one of ten scalar types and matches the
        /// configured result type one to one, for example UInt32 with UInteger. A mismatch returns
        /// false after recording ValuePropertyTypeIncompatible, with both type names in the
        /// message. Any other CimType, such as Boolean, DateTime or SInt8, throws
        /// ArgumentException.
        /// </summary>
        private bool CheckForCorrectDataType(CimType cimType, DataFeedDefType defType)
        {
            bool result = false;

            switch (cimType)
            {
                case (CimType.UInt8):
                    {
                        result = (defType == DataFeedDefType.Byte);
                        break;
                    }
                case (CimType.SInt16):
                    {
                        result = (defType == DataFeedDefType.Short);
                        break;
                    }
                case (CimType.SInt32):
                    {
                        result = (defType == DataFeedDefType.Integer);
                        break;
                    }
                case (CimType.SInt64):
                    {
                        result = (defType == DataFeedDefType.Long);
                        break;
                    }
                case (CimType.UInt16):
                    {
                        result = (defType == DataFeedDefType.UShort);
                        break;
                    }
                case (CimType.UInt32):
                    {
                        result = (defType == DataFeedDefType.UInteger);
                        break;
                    }
                case (CimType.UInt64):
                    {
                        result = (defType == DataFeedDefType.ULong);
                        break;
                    }
                case (CimType.Real32):
                    {
                        result = (defType == DataFeedDefType.Float);
                        break;
                    }
                case (CimType.Real64):
                    {
                        result = (defType == DataFeedDefType.Double);
                        break;
                    }
                case (CimType.String):
                    {
                        result = (defType == DataFeedDefType.String);
                        break;
                    }
                default:
                    {
                        throw new ArgumentException("Unknown cimType: " + cimType.ToString());
                    }
            }

            if (!result)
            {
                SetResult("ERROR", ResultCode.ValuePropertyTypeIncompatible, 0, $"cimType: {cimType.ToString()} doesn't match resulttype {defType.ToString()}");
            }
            return result;
        }

        /// <summary>
        /// Compares numeric measurements against the four optional levels in a fixed order: low
        /// warning, high warning, low error, high error. Each breach calls SetResult, so a later
        /// breach replaces an earlier one and an error wins over a warning. For example, with a low
        /// warning level of 10 and a low error level of 5, a value of 3 first sets
        /// ValueTooLowWarning and then ends as ValueTooLowError. A null measurement, or a type such
        /// as Boolean, String or UInt8, leaves the result unchanged.
        /// </summary>
        private void CheckForWarningOrError(WMIMeasuredData measuredData)
        {
            if (measuredData != null)
            {
                double measurement = 0;

                switch (measuredData.Type)
                {
                    case (CimType.SInt16):
                    case (CimType.UInt16):
                    case (CimType.Real64):
                    case (CimType.Real32):
                    case (CimType.UInt32):
                    case (CimType.UInt64):
                    case (CimType.SInt64):
                    case (CimType.SInt32):
                        {
                            // Each listed type is converted to double so that it can be compared
                            // with the levels whatever its WMI type.
                            measurement = Convert.ToDouble(measuredData.Value);

                            if (_definition.ValueTooLowWarningLevel != null)
                            {

                                if (measurement < _definition.ValueTooLowWarningLevel && _definition.ValueTooLowWarningLevel != null)
                                {
                                    SetResult("WARNING", ResultCode.ValueTooLowWarning, 0, string.Empty);
                                }
                            }

                            if (_definition.ValueTooHighWarningLevel != null)
                            {
                                if (measurement > _definition.ValueTooHighWarningLevel && _definition.ValueTooHighWarningLevel != null)
                                {
                                    SetResult("WARNING", ResultCode.ValueTooHighWarning, 0, string.Empty);
                                }
                            }

                            if (_definition.ValueTooLowErrorLevel != null)
                            {
                                if (measurement < _definition.ValueTooLowErrorLevel && _definition.ValueTooLowErrorLevel != null)
                                {
                                    SetResult("ERROR", ResultCode.ValueTooLowError, 0, string.Empty);
                                }
                            }
                            if (_definition.ValueTooHighErrorLevel != null)
                            {
                                if (measurement > _definition.ValueTooHighErrorLevel && _definition.ValueTooHighErrorLevel != null)
                                {
                                    SetResult("ERROR", ResultCode.ValueTooHighError, 0, string.Empty);
                                }
                            }
                            break;
                        }
                    default: break;
                }


            }

        }

        /// <summary>
        /// Builds the device period result from the stored state: the codes and message from the
        /// last SetResult, the last sample as LastValue, and average, minimum and maximum computed
        /// by SensorValueFactory over all sample strings according to ResultValueType.
        /// </summary>
        protected override SensorResult CalculateDevicePeriodResult(SensorState state)
        {

            var result = new SensorResult
            {
                ResultCode = state.LastSensorResultCode,
                ErrorCode = state.LastSensorErrorCode,
                ErrorMessage = state.LastSensorErrorMessage,
                LastValue = GetLastSensorValueString(state),
                LastTime = state.LastSampleTime,
                Avg = SensorValueFactory.Average(_definition.ResultValueType, state.Samples.Select(s => s.Value).ToList()),
                Min = SensorValueFactory.Min(_definition.ResultValueType, state.Samples.Select(s => s.Value).ToList()),
                Max = SensorValueFactory.Max(_definition.ResultValueType, state.Samples.Select(s => s.Value).ToList()),
            };
            return result;
        }

        /// <summary>
        /// Reduces a storage period to the average of its sample values, which SensorValueFactory
        /// computes according to ResultValueType.
        /// </summary>
        protected override string CalculateStoragePeriodResult(IEnumerable<Sample> samples)
        {
            var result = SensorValueFactory.Average(_definition.ResultValueType, samples.Select(s => s.Value).ToList());
            return result;
        }
 
        /// <summary>
        /// The snapshot carries the last codes, message and value, but its LastTime is not set
        /// here.
        /// </summary>
        private SensorSnapshot CalculateSnapshot()
        {
            var result = new SensorSnapshot()
            {
                ResultCode = _state.LastSensorResultCode,
                ErrorCode = _state.LastSensorErrorCode,
                ErrorMessage = _state.LastSensorErrorMessage,
                LastValue = GetLastSensorValueString(_state),
            };
            return result;
        }
 
        /// <summary>
        /// Returns null when there are no samples, and otherwise the Value of the last element of
        /// Samples.
        /// </summary>
        private static string GetLastSensorValueString(SensorState state)
        {
            if (state.Samples == null || state.Samples.Count <= 0) return null;
            return state.Samples.Last().Value;
        }

        /// <summary>
        /// Overwrites all four state fields together, and ResultCode is narrowed to short to fit
        /// LastSensorResultCode.
        /// </summary>
        private void SetResult(string status, ResultCode result, int errorCode, string errorMessage)
        {
            _state.LastSensorStatus = status;
            _state.LastSensorResultCode = (short)result;
            _state.LastSensorErrorCode = errorCode;
            _state.LastSensorErrorMessage = errorMessage;
        }

        /// <summary>
        /// When WMIScriptReplace is non-empty, every {0} in WMIQuery is replaced by plain text
        /// substitution, so Name='{0}' with replacement Svc1 becomes Name='Svc1'. Otherwise the
        /// query is returned unchanged.
        /// </summary>
        private string GetWmiQuery(WMISensorDefinition definition)
        {

            if (!string.IsNullOrEmpty(definition.WMIScriptReplace))
            {
                return definition.WMIQuery.Replace("{0}", definition.WMIScriptReplace);
            }

            return definition.WMIQuery;
        }
        
    }
}
