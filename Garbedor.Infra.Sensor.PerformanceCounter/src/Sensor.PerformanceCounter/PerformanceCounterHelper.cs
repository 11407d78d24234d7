/*
 * Shared helpers for the performance counter sensor and actions: building categories and counters
 * for either the local machine or a named one, retrying counter calls that fail with known
 * messages, and turning exceptions into a result code, error code and message. Retries work in two
 * layers: PerformPerfCounterAction calls PerfActionCatchClosedResourceErrors, which re-invokes the
 * delegate once after a closed-handle, invalid-layout or null-reference failure; if a
 * category-index or missing-category error still escapes, the outer layer closes the counter
 * library's shared resources and runs the inner layer once more. Matching is by exception type and
 * message prefix.
 */
using System;
using System.Diagnostics;
using Garbedor.Infra.Shared;
using System.ComponentModel;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
   public class PerformanceCounterHelper
   {
      /// <summary>
      /// A null, empty or whitespace address means the local machine, otherwise it is the machine
      /// name; the arguments run address then category, unlike CreatePerformanceCounter.
      /// </summary>
      internal static PerformanceCounterCategory CreatePerfCounterCategory(string deviceAddress, string categoryName)
      {
         if (string.IsNullOrWhiteSpace(deviceAddress))
         {
            return new PerformanceCounterCategory(categoryName);
         }
         return new PerformanceCounterCategory(categoryName, deviceAddress);
      }


      /// <summary>
      /// Local counters are opened read-only through the readOnly flag, while remote counters use
      /// the machine-name constructor.
      /// </summary>
      internal static System.Diagnostics.PerformanceCounter CreatePerformanceCounter(string counterCategory, string counterName, string counterInstance, string machineName)
      {
         System.Diagnostics.PerformanceCounter counter = null;

         if (string.IsNullOrWhiteSpace(machineName))
         {
            counter = new System.Diagnostics.PerformanceCounter(counterCategory, counterName, counterInstance, true);
         }
         else
         {
            counter = new System.Diagnostics.PerformanceCounter(counterCategory, counterName, counterInstance, machineName);
         }
         
            return counter;

      }


      /// <summary>
      /// Maps an exception to the sensor's result fields by type and lower-cased message prefix;
      /// the status is always ERROR and no value is reported. Only InvalidOperationException
      /// messages are tested for the counter prefixes.
      /// </summary>
      internal static void DetermineResultForException(Exception ex, out ResultCode performanceCounterSensorResult, out int errorCode, out string errorMessage, out float? lastValue, out string newStatus)
      {
         newStatus = "ERROR";
         errorMessage = ex.Message;
         lastValue = null;

         // This is how Performance Counter errors are given
         if (ex is InvalidOperationException)
         {
            // Error codes separate the not-found cases: 0 a missing counter, 1 a missing or
            // unreadable category, 2 an instance problem; e.g. "Category does not exist." gives
            // PerformanceCounterNotFound with 1.
            if (ex.Message.ToLower().StartsWith("could not locate performance counter"))
            {
               performanceCounterSensorResult = ResultCode.PerformanceCounterNotFound;
               errorCode = 0;
            }
            else if (ex.Message.ToLower().StartsWith("could not read category index"))
            {
               performanceCounterSensorResult = ResultCode.PerformanceCounterNotFound;
               errorCode = 1;
            }
            else if (ex.Message.ToLower().StartsWith("category does not exist"))
            {
               performanceCounterSensorResult = ResultCode.PerformanceCounterNotFound;
               errorCode = 1;
            }
            else if (ex.Message.ToLower().StartsWith("instance"))
            {
               performanceCounterSensorResult = ResultCode.PerformanceCounterNotFound;
               errorCode = 2;
            }
            else
            {
               performanceCounterSensorResult = ResultCode.UnknownError;
               errorCode = 1;
            }
         }
         else if (ex.Message.ToLower().StartsWith("access is denied"))
         {
            // Reached only for exceptions that are not InvalidOperationException; an
            // InvalidOperationException saying access is denied ends up as UnknownError above.
            performanceCounterSensorResult = ResultCode.AccessDenied;
            errorCode = 0;
         }
         else
         {
            performanceCounterSensorResult = ResultCode.UnknownError;
            errorCode = 2;
         }
      }

      /// <summary>
      /// At most four invocations of func can happen, e.g. a closed-handle failure, then "Category
      /// does not exist", then after CloseSharedResources another closed-handle failure and finally
      /// a success. Exceptions matching neither layer propagate unchanged.
      /// </summary>
      internal static T PerformPerfCounterAction<T>(Func<T> func)
      {
         try
         {
            return PerfActionCatchClosedResourceErrors(func);
         }
         catch (InvalidOperationException e)
         {
            if (IsRetryException(e))
            {
               // Frees the counter library's shared state for the whole process, which affects
               // every PerformanceCounter in it, before the final attempt.
               System.Diagnostics.PerformanceCounter.CloseSharedResources();
               return PerfActionCatchClosedResourceErrors(func);
            }

            throw;
         }
      }

      /// <summary>
      /// For three known message prefixes func is invoked exactly once more; a failure in that
      /// second call is not caught here and goes to the caller.
      /// </summary>
      private static T PerfActionCatchClosedResourceErrors<T>(Func<T> func)
      {
         try
         {
            return func.Invoke();
         }
         catch (InvalidOperationException e)
         {
            if (e.Message.StartsWith("Safe handle has been closed.", StringComparison.OrdinalIgnoreCase)
               || e.Message.StartsWith("The Counter layout for the Category specified is invalid", StringComparison.OrdinalIgnoreCase))
            {
               return func.Invoke();
            }

            throw;
         }
         catch (NullReferenceException e)
         {
            // Only a NullReferenceException with the runtime's default message is retried; any
            // other message is rethrown.
            if (e.Message.StartsWith("Object reference not set to an instance of an object.", StringComparison.OrdinalIgnoreCase))
            {
               return func.Invoke();
            }

            throw;
         }
      }

      /// <summary>
      /// The message is lower-cased, so these two category-level prefixes match in any case.
      /// </summary>
      private static bool IsRetryException(Exception caughtException)
      {
         var lowercasedMessage = caughtException.Message.ToLower();
         return (lowercasedMessage.StartsWith("could not read category index")
                 || lowercasedMessage.StartsWith("category does not exist"));
      }
   }
}
