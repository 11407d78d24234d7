/*
 * Agent-side sensor that fetches a document over HTTP, evaluates one XPath expression on it,
 * converts the selected text to the configured value type and checks it against the warning and
 * error levels. MakeSample drives each run: it resets the outcome to OK, performs the request,
 * stores a sample and the sample time, and then lets the level checks overwrite the outcome. Every
 * outcome goes through SetResult into the shared _state, which CalculateSnapshot and
 * CalculateDevicePeriodResult read back. The HTTP request object is created on the first run and
 * kept for later runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.XPath;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.XPath
{
    [AgentSensorType("XPath", "11364218-1AF7-4727-A5FD-E7D4D036080C", 0)]
    [Dependencies("System.ComponentModel.Annotations:4.2.1.0," +
        "Garbedor.Infra.SensorHelper:1.2," +
        "Garbedor.Infra.Shared.Sensors:1.2," +
        "Garbedor.Infra.Shared.Messaging:1.2," +
        "Garbedor.ServiceGuard.Messaging:1.2")]
    [OperatingSystem("Windows,Linux")]
    public class XPathSensor : SensorBase<XPathSensorDefinition, SensorResult, string, SensorState, Sample>
    {
        // This instance will be re-used
        private HttpRequest _httpRequest = null;

        /// <summary>
        /// No credentials are required, and the server class exposes this same count so that both
        /// sides agree.
        /// </summary>
        internal static int NumberOfCredentialSets => 0;

        protected override int ExpectedNumberOfCredentialSets => NumberOfCredentialSets;

        public void MakeSample(out string status, out SensorSnapshot snapshot, TimeSpan localTimeOffset)
        {
            try
            {
                // Clears the previous run's outcome; without this, an earlier error or warning
                // would persist after a run that succeeds.
                SetResult("OK", ResultCode.OK);

                var httpRequestResult = CreateAndExecuteHttpRequest();
                if (httpRequestResult.Success)
                {
                    var htmlBody = httpRequestResult.ResponseBody;
                    if (!string.IsNullOrEmpty(htmlBody))
                    {
                        // Exceptions thrown by the query or by the conversion below fall through
                        // to the catch, which reports them as XPathException.
                        string xpathResult = XPathQuery.SelectSingleValue(htmlBody, _definition.XPathExpression);
                        // Text is parsed with the invariant culture, so "21.5" means 21.5 on every
                        // machine. For a value type, a null or unparsable string such as "abc" for
                        // Double throws here.
                        var reportedValueObject = GetValueFromResult(xpathResult);

                        // The sample is stored before the level checks, so out-of-range values
                        // still count toward the period average, minimum and maximum.
                        AddSample(new Sample()
                        {
                            Value = SensorValueFactory.Create(_definition.ResultValueType, reportedValueObject).ToString()
                        });

                        _state.LastSampleTime = NullableDateTime.UtcNow(localTimeOffset);
                        // May replace the OK outcome with a warning or an error.
                        CheckForWarningOrError(reportedValueObject);
                    }
                    else
                    {
                        // With IgnoreDataNotAvailable, an empty body yields OK and no sample, so
                        // LastValue keeps reporting the previous sample.
                        if (_definition.IgnoreDataNotAvailable)
                        {
                            SetResult("OK", ResultCode.OK);
                        }
                        else
                        {
                            SetResult("ERROR", ResultCode.XPathQueryEmptyContent);
                        }
                    }
                }
                else
                {
                    if (_definition.IgnoreDataNotAvailable)
                    {
                        SetResult("OK", ResultCode.OK);
                    }
                    else
                    {
                        // The HTTP result code becomes the error code next to HttpRequestError,
                        // and the message combines it with the request's error code and text.
                        int resultAsInt = Convert.ToInt32(httpRequestResult.ResultCode);
                        var errorMessage = string.Format("Http Request Error. Result: {0}, Errorcode: {1}, Message: {2} ", resultAsInt.ToString(), httpRequestResult.ErrorCode, httpRequestResult.ResultMessage);
                        SetResult("ERROR", ResultCode.HttpRequestError, resultAsInt, errorMessage);
                    }
               }
            }
            catch (Exception ex)
            {
                // Any exception from the request, the query or the conversion becomes
                // XPathException carrying its message, unless missing data is to be ignored.
                if (!_definition.IgnoreDataNotAvailable)
                {
                    SetResult("ERROR", ResultCode.XPathException, 0, ex.Message);
                }
                else
                {
                    SetResult("OK", ResultCode.OK);
                }
            }


            // Built only after the outcome is final, so the snapshot and the returned status
            // describe the same run.
            snapshot = CalculateSnapshot();
            status = _state.LastSensorStatus;
        }

        private HttpRequestResult CreateAndExecuteHttpRequest()
        {
            if (_httpRequest == null)
            {
                _httpRequest = new HttpRequest(_definition.URL);
            }
            // A new header dictionary is assigned on every call, asking the server for XML.
            var requestHeader = new Dictionary<string, string>();
            requestHeader.Add("Accept", "text/xml");

            _httpRequest.HttpRequestHeaders = requestHeader;

            return _httpRequest.ExecuteRequest();
        }

        private SensorSnapshot CalculateSnapshot()
        {
            return new SensorSnapshot
            {
                ResultCode = _state.LastSensorResultCode,
                ErrorCode = _state.LastSensorErrorCode,
                ErrorMessage = _state.LastSensorErrorMessage,
                LastValue = GetLastSensorValueString(_state),
                LastTime = _state.LastSampleTime
            };
        }

        /// <summary>
        /// Returns null when there are no samples; otherwise returns the stored string of the
        /// newest sample.
        /// </summary>
        private static string GetLastSensorValueString(SensorState state)
        {
            if (state.Samples == null || state.Samples.Count <= 0)
            {
                return null;
            }
            
            return state.Samples.Last().Value;
        }

        /// <summary>
        /// Shorthand for an outcome with no error code and an empty message.
        /// </summary>
        private string SetResult(string status, ResultCode result)
        {
            return SetResult(status, result, 0, string.Empty);
        }

        /// <summary>
        /// Writes all four outcome fields together so that status, codes and message never mix two
        /// outcomes; for example, ValueTooHighError is stored as 10721.
        /// </summary>
        private string SetResult(string status, ResultCode result, int errorCode, string errorMessage)
        {
            _state.LastSensorStatus = status;
            _state.LastSensorResultCode = (short)result;
            _state.LastSensorErrorCode = errorCode;
            _state.LastSensorErrorMessage = errorMessage;
            return _state.LastSensorStatus;
        }

        /// <summary>
        /// Summarizes all samples in state. SensorValueFactory computes Avg, Min and Max from the
        /// stored strings according to the configured type, and Count is the number of samples.
        /// </summary>
        protected override SensorResult CalculateDevicePeriodResult(SensorState state)
        {
            return new SensorResult()
            {
                ResultCode = state.LastSensorResultCode,
                ErrorCode = state.LastSensorErrorCode,
                ErrorMessage = state.LastSensorErrorMessage,
                LastValue = GetLastSensorValueString(state),
                LastTime = state.LastSampleTime,
                Avg = SensorValueFactory.Average(_definition.ResultValueType, state.Samples.Select(s => s.Value).ToList()),
                Min = SensorValueFactory.Min(_definition.ResultValueType, state.Samples.Select(s => s.Value).ToList()),
                Max = SensorValueFactory.Max(_definition.ResultValueType, state.Samples.Select(s => s.Value).ToList()),
                Count = state.Samples.Count
            };
        }

        /// <summary>
        /// A storage period keeps only the average of its samples.
        /// </summary>
        protected override string CalculateStoragePeriodResult(IEnumerable<Sample> samples)
        {
            return SensorValueFactory.Average(_definition.ResultValueType, samples.Select(s => s.Value).ToList());
        }

        /// <summary>
        /// Checks run in the order low warning, high warning, low error, high error, and each match
        /// overwrites the outcome, so an error wins over a warning. With levels 18, 23, 15 and 25,
        /// a value of 14 first sets ValueTooLowWarning and then ValueTooLowError. Null values and
        /// string result types skip every check.
        /// </summary>
        private void CheckForWarningOrError(object checkValue)
        {
            var type = GetResultValueType();

            if (checkValue == null)
            {
                return;
            }

            if (type.FullName == "System.String")
            {
                return;
            }
            // Converts first to the result type and then to double so that the comparison against
            // the double levels works for every numeric type.
            var value = Convert.ToDouble(Convert.ChangeType(checkValue, type));

            // A level left unset means that check is skipped.
            if (_definition.ValueTooLowWarningLevel.HasValue)
            {
                if (value < _definition.ValueTooLowWarningLevel.Value)
                {
                    SetResult("WARNING", ResultCode.ValueTooLowWarning, 0, string.Empty);
                }
            }

            if (_definition.ValueTooHighWarningLevel.HasValue)
            {
                if (value > _definition.ValueTooHighWarningLevel.Value)
                {
                    SetResult("WARNING", ResultCode.ValueTooHighWarning, 0, string.Empty);
                }
            }

            if (_definition.ValueTooLowErrorLevel.HasValue)
            {
                if (value < _definition.ValueTooLowErrorLevel.Value)
                {
                    SetResult("ERROR", ResultCode.ValueTooLowError, 0, string.Empty);
                }
            }

            if (_definition.ValueTooHighErrorLevel.HasValue)
            {
                if (value > _definition.ValueTooHighErrorLevel.Value)
                {
                    SetResult("ERROR", ResultCode.ValueTooHighError, 0, string.Empty);
                }
            }
        }

        /// <summary>
        /// Maps the configured DataFeedDefType to the CLR type used for conversion and comparison.
        /// </summary>
        private Type GetResultValueType()
        {
            return DataFeedDef.GetApplicableType(_definition.ResultValueType);
        }

        private object GetValueFromResult(string value)
        {
            Type type = GetResultValueType();

            NewObject(type);

            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Creates a default instance of the given type; for string it uses the character-and-count
        /// constructor with a count of zero.
        /// </summary>
        private static object NewObject(Type resultValueType)
        {
            object newObject = null;
            if (resultValueType == typeof(string))
            {
                // string has no parameterless constructor
                newObject = Activator.CreateInstance(resultValueType, new object[] { '\0', 0 });
            }
            else
            {
                newObject = Activator.CreateInstance(resultValueType);
            }
            return newObject;
        }
    }
}
