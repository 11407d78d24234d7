/*
 * Lists every performance counter category name on the target device as an ad hoc action.
 * ExecuteAction takes the first credential pair, or empty strings when none are supplied, and
 * opens an ImpersonateUser scope for the device address; if that scope reports an error it throws
 * without passing on the scope's detail. Otherwise GetCategoryNames runs inside RunImpersonated,
 * wrapped by PerformanceCounterHelper.PerformPerfCounterAction, which retries on some known
 * counter error messages, and the names come back in a GetActionResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using System.Diagnostics;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
   [DependenciesAttribute("System.ComponentModel.Annotations:4.2.1.0,System.Diagnostics.PerformanceCounter:4.0.2.0,System.Security.AccessControl:4.1.3.0,System.Security.Permissions:4.0.3.0,System.Security.Principal.Windows:4.1.3.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
   [AdhocActionType("PerfCounterGetCategories", "4F167F3A-7966-4108-A8E2-13F593C0798E")]
   public class GetCategoriesAction : AdhocActionBase<AddressActionDefinition, GetActionResult, GetActionProgress>
   {
      protected override GetActionResult ExecuteAction(Action<GetActionProgress> progress)
      {
         string username;
         string password;

         // Only the first credential pair is read; any further pairs are ignored.
         if (_credentials.Any())
         {
            username = _credentials[0].Item1;
            password = _credentials[0].Item2;
         }
         else
         {
            username = string.Empty;
            password = string.Empty;
         }

         // The using block disposes the impersonation scope whether the lookup returns or throws.
         using (var impersonateUser = new ImpersonateUser(_definition.DeviceAddress, username, password))
         {
            if (impersonateUser.HasError)
            {
               throw new InvalidOperationException("An error has occurred");
                  
            }

            var names = impersonateUser.RunImpersonated( () => PerformanceCounterHelper.PerformPerfCounterAction( () => GetCategoryNames()));
            return new GetActionResult { Names = names };
         }
      }

      private List<string> GetCategoryNames()
      {
         // A null, empty or whitespace address reads the local machine's categories, otherwise the
         // named machine's; e.g. null calls GetCategories() and "srv01" calls
         // GetCategories("srv01").
         return (
            string.IsNullOrWhiteSpace(_definition.DeviceAddress) ?
            PerformanceCounterCategory.GetCategories() :
            PerformanceCounterCategory.GetCategories(_definition.DeviceAddress)
         ).Select(cat => cat.CategoryName).ToList();
      }
   }
}
