/*
 * Applies a definitions message from the collector to the agent's sensor workers and credential
 * store. If anything changed, it then refreshes the workers once. A reset flag clears all workers
 * before anything else, so the rest of the same message rebuilds from an empty set. Definitions
 * are applied in a fixed order: sensor types, devices, credential infos, sensors, adhoc action
 * types, then adhoc actions. The credential keys touched by the message are passed to the refresh,
 * and a reload flag also restarts the service after it.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.Infra.Agent.Sensor;
using Garbedor.Shared.Messaging;
using Garbedor.ServiceGuard.Lib.StateManagement;

namespace Garbedor.Infra.Agent.Collector
{
    internal class DefsListener : IMessagePartListener
    {
        private readonly ILogger _logger;
        private readonly SensorWorkers _sensors;
        private readonly CredentialStore _credentials;
        private readonly StateManager _state;

        internal DefsListener(SensorWorkers sensors, CredentialStore credentials, StateManager state, ILogger logger)
        {
            _logger = logger;
            _sensors = sensors;
            _credentials = credentials;
            _state = state;
        }

        /// <summary>
        /// Implemented explicitly, so it can only be reached through an IMessagePartListener
        /// reference, which is how MessagePartHandler calls it.
        /// </summary>
        void IMessagePartListener.HandleMessagePart(IMessagePart part)
        {
            using (_logger.BeginScope($"DefsListener HandleMessagePart"))
            {
                // The cast throws InvalidCastException for any other part type; MessagePartHandler
                // routes only Defs here and wraps any exception.
                Defs defs = (Defs)part;

                // defsWereAdded gates the single refresh at the end; a message with no flags set
                // and every list null or empty changes nothing and triggers no refresh.
                bool defsWereAdded = false;
                bool reloadSensors = false;

                if (defs.ResetAll)
                {
                    _sensors.ResetAll();
                    defsWereAdded = true;
                }

                // ReloadSensors forces a refresh even when no definitions are attached, and later
                // a service restart.
                if (defs.ReloadSensors)
                {
                    defsWereAdded = true;
                    reloadSensors = true;
                }

                if (defs.SensorTypes != null && defs.SensorTypes.Any())
                {
                    foreach (var sensorTypeDef in defs.SensorTypes)
                    {
                        _sensors.AddOrUpdateSensorType(sensorTypeDef);
                    }

                    defsWereAdded = true;
                }

                if (defs.Devices != null && defs.Devices.Any())
                {
                    foreach (var deviceDef in defs.Devices)
                    {
                        _sensors.AddOrUpdateDevice(deviceDef);
                    }

                    defsWereAdded = true;
                }

                // Holds the keys of credential infos changed by this message, e.g. two infos with
                // keys a and b give [a, b]; when none arrive it stays empty but is still passed
                // on.
                List<string> dirtyCredentialIds = new List<string>();

                if (defs.CredentialInfos != null && defs.CredentialInfos.Any())
                {
                    defsWereAdded = true;

                    foreach (var credentialInfo in defs.CredentialInfos)
                    {
                        _credentials.AddOrUpdateServerCredentialInfo(credentialInfo);
                        dirtyCredentialIds.Add(credentialInfo.Key);
                    }
                }

                if (defs.Sensors != null && defs.Sensors.Any())
                {
                    foreach (var sensorDef in defs.Sensors)
                    {
                        _sensors.AddOrUpdateSensor(sensorDef);
                    }
                    defsWereAdded = true;
                }

                if (defs.AdhocActionTypes != null && defs.AdhocActionTypes.Any())
                {
                    foreach (var adhocActionTypeDef in defs.AdhocActionTypes)
                    {
                        _sensors.AddOrUpdateAdhocActionType(adhocActionTypeDef);
                    }
                    defsWereAdded = true;
                }

                if (defs.AdhocActions != null && defs.AdhocActions.Any())
                {
                    foreach (var adhocActionDef in defs.AdhocActions)
                    {
                        _sensors.AddOrUpdateAdhocAction(adhocActionDef);
                    }
                    defsWereAdded = true;
                }

                if (defsWereAdded)
                {
                    // Runs once after every definition in the message is stored, so the workers
                    // are rebuilt from the complete new set.
                    _sensors.RefreshSensorWorkers(dirtyCredentialIds);

                    if (reloadSensors)
                    {
                        _state.RestartService();
                    }
                }
            }// End of using, EndScope
        }
    }
}
