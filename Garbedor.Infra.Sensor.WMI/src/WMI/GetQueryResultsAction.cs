/*
 * Runs an ad hoc WQL query from the action definition against a machine and namespace, and returns
 * every matched object as a dictionary of property names to string values. ExecuteAction gets a
 * searcher from SetupObjectSearcher. SetupObjectSearcher passes the first credential set, if there
 * is one, and the definition's machine, authentication level and namespace to
 * ManagementScopeFactory. GetResultsFromCollection then flattens the returned collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.WMI
{
    [AdhocActionType("WmiGetQueryResults", "F5066EFC-C26D-4175-83FE-20DEAF3A625D")]
    [Dependencies("System.CodeDom:4.0.3.0,System.ComponentModel.Annotations:4.2.1.0,System.Management:4.0.0.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
    public class GetQueryResultsAction : AdhocActionBase<GetQueryResultsActionDefinition, GetQueryResultsActionResult,
        GetQueryResultsActionProgress>
    {
        /// <summary>
        /// Exceptions thrown by the query are not caught here and propagate to the caller of
        /// ExecuteAction.
        /// </summary>
        protected override GetQueryResultsActionResult ExecuteAction(Action<GetQueryResultsActionProgress> progress)
        {
            var objectCollection = SetupObjectSearcher().Get();
            var results = GetResultsFromCollection(objectCollection);
            var result = new GetQueryResultsActionResult {Result = results};
            return result;
        }

        private static List<Dictionary<string, string>> GetResultsFromCollection(ManagementObjectCollection objectCollection)
        {
            var results = new List<Dictionary<string, string>>();
            foreach (ManagementBaseObject queryObj in objectCollection)
            {
                // Each object becomes its own dictionary, and null property values are stored as
                // empty strings, so a null and an empty string look the same in the result.
                var objectResult = queryObj.Properties.Cast<PropertyData>()
                    .ToDictionary(p => p.Name,
                        p => p.Value != null ? p.Value.ToString() : "");
                results.Add(objectResult);
            }

            return results;
        }

        private ManagementObjectSearcher SetupObjectSearcher()
        {
            // With no credential sets, FirstOrDefault yields null and both username and password
            // stay null, which the factory keeps as null.
            var username = _credentials.FirstOrDefault()?.Item1;
            var password = _credentials.FirstOrDefault()?.Item2;
            var connectionOptions = new ConnectionOptions
                {
                    Authentication = _definition.WMIAuthenticationLevel,
                    Impersonation = ImpersonationLevel.Impersonate,
                    EnablePrivileges = true,
                    Username = username,
                    Password = password
                };

            var managementScope = ManagementScopeFactory.CreateManagementScope(_definition.MachineName, _definition.WMIAuthenticationLevel, username, password, _definition.WMINamespace);
            
            // The query text is used exactly as given, without any placeholder substitution.
            var objectQuery = new ObjectQuery("WQL", _definition.WMIQuery);
            return new ManagementObjectSearcher(managementScope, objectQuery);
        }
    }
}
