/*
 * Reads one Windows performance counter and turns each reading into a status, a result code and
 * stored samples. Setup builds a PerformanceCounterWrapper from the definition's category, counter
 * and instance plus the device address, and TearDown disposes it; MakeSample reads only through
 * that wrapper. Each MakeSample call opens an ImpersonateUser scope with the first credential
 * pair, reads the next value, classifies it against the definition's warning and error levels,
 * stores a Sample and passes the outcome through SetResult. SetResult writes the shared _state,
 * which the snapshot, later calls and CalculateDevicePeriodResult read back. Log lines also
 * collect in _state and are returned only in debug mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Permissions;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
   [DependenciesAttribute("System.ComponentModel.Annotations:4.2.1.0,System.Diagnostics.PerformanceCounter:4.0.2.0,System.Security.AccessControl:4.1.3.0,System.Security.Permissions:4.0.3.0,System.Security.Principal.Windows:4.1.3.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
   [AgentSensorType("PerformanceCounter", "CD5CA6CB-11E3-4A62-8D78-F8360FA4FFA4", 0)]
   [OperatingSystem("Windows")]
   public class PerformanceCounterSensor : SensorBase<PerformanceCounterSensorDefinition, SensorResult, float, SensorState, Sample>
   {
      /// <summary>
      /// Set in Setup and cleared in TearDown; when it is null, MakeSample's read fails and lands
      /// in its catch block.
      /// </summary>
      private PerformanceCounterWrapper _performanceCounterWrapper;

      [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
      public void MakeSample(out string status, out SensorSnapshot snapshot, TimeSpan localTimeOffset)
      {
         Log("MakeSample start");
         ResultCode performanceCounterSensorResult;
         int errorCode;
         string errorMessage;
         float? lastValue;
         string newStatus;
         try
         {
            // The sensor declares one credential set; with an empty list this indexing throws and
            // is reported through the catch block, with no fallback to empty strings as in the ad
            // hoc actions.
            var username = _credentials[0].Item1;
            var password = _credentials[0].Item2;

            using (var helper = new ImpersonateUser(_deviceAddress, username, password))
            {
               if (helper.HasError)
               {
                  // An impersonation failure skips the read: logon and counter-create errors keep
                  // the helper's Win32 code and message, and any other error type gets
                  // UnknownError with error code 1.
                  switch (helper.ErrorType)
                  {
                     case ImpersonateUser.ErrorTypeEnum.LogonError:
                        performanceCounterSensorResult = ResultCode.LogonError;
                        errorCode = helper.Win32Error;
                        errorMessage = helper.ErrorMessage;
                        break;
                     case ImpersonateUser.ErrorTypeEnum.CounterCreateError:
                        performanceCounterSensorResult = ResultCode.CounterCreateError;
                        errorCode = helper.Win32Error;
                        errorMessage = helper.ErrorMessage;
                        break;
                     default:
                        performanceCounterSensorResult = ResultCode.UnknownError;
                        errorCode = 1;
                        errorMessage = $"Unknown error type {helper.ErrorType}.";
                        break;
                  }

                  newStatus = "ERROR";
                  lastValue = null;
               }
               else
               {
                  // The wrapper yields a nullable float, and null is not treated as an error: the
                  // previous state is kept below.
                  var value = helper.RunImpersonated(_performanceCounterWrapper.NextValue);
                  if (value != null)
                  {
                     Log("MakeSample value found");
                     // Only non-null readings become samples, so period statistics leave out the
                     // null reads.
                     DetermineResultForSample(value.Value, out performanceCounterSensorResult, out errorCode, out errorMessage, out lastValue, out newStatus);
                     AddSample(new Sample { Value = value.Value, TimestampUtc = NullableDateTime.UtcNow(localTimeOffset) });
                  }
                  else
                  {
                     Log("MakeSample no value");
                     DetermineResultForInitialization(out performanceCounterSensorResult, out errorCode, out errorMessage, out lastValue, out newStatus);
                  }
               }
            }
         }
         catch (Exception ex)
         {
            Log(ex);
            // Any exception, whether from credentials, impersonation or the read, is logged and
            // mapped by message, so every out value is assigned before SetResult runs.
            PerformanceCounterHelper.DetermineResultForException(ex, out performanceCounterSensorResult, out errorCode, out errorMessage, out lastValue, out newStatus);
         }

         // SetResult may rewrite the status and codes, so the snapshot reads them back from _state
         // afterwards; only LastValue comes from the local variable.
         status = SetResult(newStatus, performanceCounterSensorResult, errorCode, errorMessage);
         snapshot = new SensorSnapshot
         {
            ResultCode = _state.LastSensorResultCode,
            ErrorCode = _state.LastSensorErrorCode,
            ErrorMessage = _state.LastSensorErrorMessage,
            LastValue = lastValue
         };

         Log("MakeSample end");
      }

      /// <summary>
      /// Copies status, result, error code and message from the last stored state, so SetResult
      /// writes the previous outcome back and the status does not change on a null read.
      /// </summary>
      private void DetermineResultForInitialization(out ResultCode performanceCounterSensorResult, out int errorCode, out string errorMessage, out float? lastValue, out string newStatus)
      {
         newStatus = _state.LastSensorStatus;
         performanceCounterSensorResult = (ResultCode)_state.LastSensorResultCode;
         errorCode = _state.LastSensorErrorCode;
         errorMessage = _state.LastSensorErrorMessage;
         lastValue = null;
      }

      /// <summary>
      /// A successful reading always clears the error code and message; the status and result code
      /// come only from the threshold checks.
      /// </summary>
      private void DetermineResultForSample(float performanceCounterValue, out ResultCode performanceCounterSensorResult, out int errorCode, out string errorMessage, out float? lastValue, out string newStatus)
      {
         lastValue = performanceCounterValue;

         CheckWarningAndErrorLevels(performanceCounterValue, out newStatus, out performanceCounterSensorResult);
         errorCode = 0;
         errorMessage = string.Empty;
      }

      /// <summary>
      /// Checks run in a fixed order with strict comparisons, and the first match wins: high error,
      /// low error, high warning, low warning, with unset levels skipped. Example with high error
      /// 90 and high warning 75: 80 gives WARNING/ValueTooHighWarning, exactly 90 also gives
      /// WARNING, 95 gives ERROR/ValueTooHighError and 70 gives OK.
      /// </summary>
      private void CheckWarningAndErrorLevels(float perfomanceCounterValue, out string newStatus, out ResultCode performanceCounterSensorResult)
      {
         if(_definition.ValueTooHighErrorLevel.HasValue && perfomanceCounterValue > _definition.ValueTooHighErrorLevel.GetValueOrDefault() && _definition.ValueTooHighErrorLevel != null)
         {
            newStatus = "ERROR";
            performanceCounterSensorResult = ResultCode.ValueTooHighError;
         }
         else if(_definition.ValueTooLowErrorLevel.HasValue && perfomanceCounterValue < _definition.ValueTooLowErrorLevel.GetValueOrDefault() && _definition.ValueTooLowErrorLevel != null)
         {
            newStatus = "ERROR";
            performanceCounterSensorResult = ResultCode.ValueTooLowError;
         }
         else if (_definition.ValueTooHighWarningLevel.HasValue && perfomanceCounterValue > _definition.ValueTooHighWarningLevel.GetValueOrDefault() && _definition.ValueTooHighWarningLevel != null)
         {
            newStatus = "WARNING";
            performanceCounterSensorResult = ResultCode.ValueTooHighWarning;
         }
         else if (_definition.ValueTooLowWarningLevel.HasValue && perfomanceCounterValue < _definition.ValueTooLowWarningLevel.GetValueOrDefault() && _definition.ValueTooLowWarningLevel != null)
         {
            newStatus = "WARNING";
            performanceCounterSensorResult = ResultCode.ValueTooLowWarning;
         }
         else
         {
            newStatus = "OK";
            performanceCounterSensorResult = ResultCode.OK;
         }
      }

      /// <summary>
      /// The wrapper is built once here and reused by every MakeSample until TearDown.
      /// </summary>
      protected override void Setup()
      {
         Log("Setup start");
         _performanceCounterWrapper = new PerformanceCounterWrapper(
            _definition.CounterCategory, 
            _definition.CounterName, 
            _definition.CounterInstance,
            _deviceAddress
            );
         Log("Setup end");
      }

      /// <summary>
      /// Clearing the field after Dispose makes a second TearDown do nothing, and a later Setup
      /// starts with a fresh wrapper.
      /// </summary>
      protected override void TearDown()
      {
         Log("TearDown start");
         if (_performanceCounterWrapper != null)
         {
            _performanceCounterWrapper.Dispose();
            _performanceCounterWrapper = null;
         }
         Log("TearDown end");
      }

      /// <summary>
      /// LINQ Average throws InvalidOperationException on an empty sequence, so this needs at least
      /// one sample.
      /// </summary>
      protected override float CalculateStoragePeriodResult(IEnumerable<Sample> samples)
      {
         Log("CalculateStoragePeriodResult start");
         var result = samples.Select(s => s.Value).Average();
         Log("CalculateStoragePeriodResult end");

         return result;
      }

      /// <summary>
      /// Codes and message come from the given state as last written by SetResult, and the
      /// statistics come from state.Samples. Example: values 10, 30, 20 give Min 10, Max 30, Avg
      /// 20, Count 3 and LastValue 20.
      /// </summary>
      protected override SensorResult CalculateDevicePeriodResult(SensorState state)
      {
         Log("CalculateDevicePeriodResult start");
         var sensorResult = new SensorResult
         {
            ResultCode = state.LastSensorResultCode,
            ErrorCode = state.LastSensorErrorCode,
            ErrorMessage = state.LastSensorErrorMessage
         };

         var samples = state.Samples;
         // With no samples every statistic is null and Count is 0, which also keeps Min, Max and
         // Average away from an empty list.
         if (samples == null || samples.Count == 0)
         {
            sensorResult.Min = null;
            sensorResult.Max = null;
            sensorResult.Avg = null;
            sensorResult.Count = 0;
            sensorResult.LastValue = null;
            sensorResult.LastTime = NullableDateTime.Create(null);
         }
         else
         {
            sensorResult.Min = samples.Select(s => s.Value).Min();
            sensorResult.Max = samples.Select(s => s.Value).Max();
            sensorResult.Avg = samples.Select(s => s.Value).Average();
            sensorResult.Count = samples.Count;
            // "Last" means the last entry in list position, not the latest timestamp.
            sensorResult.LastValue = samples.Last().Value;
            sensorResult.LastTime = samples.Last().TimestampUtc;
         }

         // A null LogLines list becomes an empty string.
         if (IsDebugMode())
         {
            sensorResult.LogLines = string.Join(Environment.NewLine, state.LogLines ?? new List<string>());
         }

         Log("CalculateDevicePeriodResult end");

         return sensorResult;
      }

      /// <summary>
      /// Debug mode is turned on when the definition's Description starts with two closing braces,
      /// e.g. "}} disk queue" turns it on and "disk queue" does not.
      /// </summary>
      private bool IsDebugMode()
      {
         return _definition.Description.StartsWith("}}");
      }

      /// <summary>
      /// MakeSample reads only _credentials[0], which matches this count of one.
      /// </summary>
      internal static int NumberOfCredentialSets => 1;

      protected override int ExpectedNumberOfCredentialSets => NumberOfCredentialSets;

      /// <summary>
      /// Returns the stored status, which can differ from the status passed in.
      /// </summary>
      private string SetResult(string status, ResultCode result, int errorCode, string errorMessage)
      {
         // With IgnoreCounterNotAvailable set, an ERROR whose result code is at or below
         // PerformanceCounterNotFound in the enum's numeric order becomes status UNKNOWN with
         // result ErrorIgnored.
         if (_definition.IgnoreCounterNotAvailable && status == "ERROR" && result <= ResultCode.PerformanceCounterNotFound)
         {
            _state.LastSensorStatus = "UNKNOWN";
            _state.LastSensorResultCode = (int)ResultCode.ErrorIgnored;
            // The original result code goes into the error-code field so the ignored cause stays
            // visible, and the original error code is dropped.
            _state.LastSensorErrorCode = (short)result;
            _state.LastSensorErrorMessage = errorMessage;
         }
         else
         {
            _state.LastSensorStatus = status;
            _state.LastSensorResultCode = (short)result;
            _state.LastSensorErrorCode = errorCode;
            _state.LastSensorErrorMessage = errorMessage;
         }

         return _state.LastSensorStatus;
      }

      /// <summary>
      /// Writes the exception's details as one JSON line through the string overload.
      /// </summary>
      private void Log(Exception ex)
      {
         var exceptionDetails = ExceptionDetails.Create(ex, x => null);
         Log(JsonEngine.ToJson(exceptionDetails));
      }

      private void Log(string message)
      {
         // The list is created on first use, so logging works before anything else has set it up.
         if (_state.LogLines == null)
         {
            _state.LogLines = new List<string>();
         }

         // Each line is prefixed with the UTC time of day, e.g. "03:04:05.678 MakeSample start".
         _state.LogLines.Add($"{string.Format(DateTime.UtcNow.ToString("hh:mm:ss.fff"))} {message}");
      }
   }
}
