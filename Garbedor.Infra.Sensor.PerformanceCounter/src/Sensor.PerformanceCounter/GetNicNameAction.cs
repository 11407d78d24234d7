/*
 * Picks one network interface instance name on the target device. ExecuteAction gets credentials
 * and an ImpersonateUser scope the same way as the other lookup actions and runs DetectNicName
 * through RunImpersonated and PerformPerfCounterAction. DetectNicName drops ISATAP and Teredo
 * instances, sorts the rest and prefers the first one whose Current Bandwidth counter reads above
 * zero; when none does it falls back to the first sorted name, and with no instances the result is
 * an empty string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Permissions;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
   [DependenciesAttribute("System.ComponentModel.Annotations:4.2.1.0,System.Diagnostics.PerformanceCounter:4.0.2.0,System.Security.AccessControl:4.1.3.0,System.Security.Permissions:4.0.3.0,System.Security.Principal.Windows:4.1.3.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2")]
   [AdhocActionType("PerfCounterGetNicName", "BD702CBC-AD21-4F88-81DF-9E2235F9C7B5")]
   public class GetNicNameAction : AdhocActionBase<AddressActionDefinition, GetNicNameResult, GetActionProgress>
   {

      protected override GetNicNameResult ExecuteAction(Action<GetActionProgress> progress)
      {
         string username;
         string password;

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

         using (var impersonateUser = new ImpersonateUser(_definition.DeviceAddress, username, password))
         {
            if (impersonateUser.HasError)
            {
               throw new InvalidOperationException("An error has occurred");
                  
            }

            var nicName = impersonateUser.RunImpersonated(() => PerformanceCounterHelper.PerformPerfCounterAction(() => DetectNicName()));
            return new GetNicNameResult { NicName = nicName };
         }
      }

      private string DetectNicName()
      {
         // default instance name that we cannot find
         var nicName = string.Empty;
         // One variable holds the category so the instance lookup and the per-NIC bandwidth
         // counters below use the same name.
         var counterCategory = string.Empty;

         // use category 'Network Interface'
         counterCategory = "Network Interface";

         // get counter instances/nics
         PerformanceCounterCategory nicCat = PerformanceCounterHelper.CreatePerfCounterCategory(_definition.DeviceAddress, counterCategory);
         if (nicCat != null)
         {
            var availableNICS = nicCat.GetInstanceNames().ToList();

            // remove isatap and teredo
            availableNICS.RemoveAll(x => x.ToLower().Contains("isatap"));
            // Matching lower-cases the name and looks for the text anywhere in it, so mixed-case
            // instance names are removed too.
            availableNICS.RemoveAll(x => x.ToLower().Contains("teredo"));
            // Sorting makes the pick independent of the order the system lists instances in.
            availableNICS.Sort();

            // does the machine have a single result?
            if (availableNICS.Count == 1)
            {
               nicName = availableNICS.First();
            }
            else if (availableNICS.Count > 1)
            {
               // check for the bandwidth counter to return a value
               var filteredNICS = new List<string>();
               foreach (var availableNIC in availableNICS)
               {
                  // Arguments run category, counter, instance, machine; a blank device address
                  // opens the local counter read-only.
                  System.Diagnostics.PerformanceCounter nicCounter = PerformanceCounterHelper.CreatePerformanceCounter(counterCategory, "Current Bandwidth", availableNIC, _definition.DeviceAddress);
                  // Each NIC is read once; a reading of exactly 0 keeps it out of the preferred
                  // list. Example: sorted ["Adapter A", "Adapter B"] reading 0 and 1000000000
                  // picks "Adapter B".
                  if( nicCounter != null && nicCounter.NextValue() > 0 )
                  {
                     filteredNICS.Add(availableNIC);
                  }
               }

               // if we have filtered nics that return a value use them
               if (filteredNICS.Count > 0)
               {
                  filteredNICS.Sort();
                  nicName = filteredNICS.First();
               }
               else
               {
                  // With no NIC above 0 the first sorted name wins, e.g. "Adapter A" if both
                  // adapters above read 0.
                  nicName = availableNICS.First();
               }
            }
         }

         return nicName;
      }
   }
}
