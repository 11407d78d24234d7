/*
 * Handles Defs parts from the service by applying each non-empty section to the worker: a reset,
 * sensor types, devices, credentials, sensors, ad hoc action types and ad hoc actions. Received
 * binaries are checked against the local assembly folder. While doing this it tracks whether
 * anything changed and whether loaded assemblies must be reloaded. It ends with at most one
 * RefreshSensorWorkers call, which receives those flags, the credential keys from this part and
 * the binaries to download. MessagePartHandler.Create registers it for the Defs type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Garbedor.Infra.Shared;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    internal class DefsListener : IMessagePartListener
    {
        private readonly Worker _worker;

        internal DefsListener(Worker worker)
        {
            _worker = worker;
        }

        void IMessagePartListener.HandleMessagePart(IMessagePart part, IndentedDebugLogger parentLog)
        {
            using (IndentedDebugLogger log = parentLog.Indent("DefsListener.HandleMessagePart"))
            {
                // The dispatcher looks listeners up by the part's exact runtime type, so only Defs
                // reach here; a direct call with another type throws InvalidCastException.
                Defs partAsDefs = (Defs)part;
                bool somethingChanged = false, assemblyLoadingChanged = false;
                // The reset runs before any AddOrUpdate call in this part.
                if (partAsDefs.ResetAll)
                {
                    _worker.SensorWorkers.ResetAll();
                    somethingChanged = true;
                }
                // Adds nothing by itself, but forces a refresh with assembly reloading.
                if (partAsDefs.ReloadSensors)
                {
                    somethingChanged = true;
                    assemblyLoadingChanged = true;
                }
                // A null or empty section leaves the flags untouched, so a part with only empty
                // sections triggers no refresh.
                if (partAsDefs.SensorTypes != null && partAsDefs.SensorTypes.Any())
                {
                    foreach (SensorTypeDef def in partAsDefs.SensorTypes)
                    {
                        _worker.SensorWorkers.AddOrUpdateSensorType(def);
                    }
                    somethingChanged = true;
                }
                if (partAsDefs.Devices != null && partAsDefs.Devices.Any())
                {
                    foreach (DeviceDef def in partAsDefs.Devices)
                    {
                        _worker.SensorWorkers.AddOrUpdateDevice(def);
                    }
                    somethingChanged = true;
                }

                // Collects the key of each credential received in this part, so the refresh is
                // told which ones came from the service; the list is empty when none arrived.
                List<string> credentialsReceivedFromService = new List<string>();
                if (partAsDefs.CredentialInfos != null && partAsDefs.CredentialInfos.Any())
                {
                    somethingChanged = true;
                    foreach (KeyValuePair<string, CredentialInfoDef> pair in partAsDefs.CredentialInfos)
                    {
                        _worker.CredentialStore.AddOrUpdateServerCredentialInfo(pair);
                        credentialsReceivedFromService.Add(pair.Key);
                    }
                }

                if (partAsDefs.Sensors != null && partAsDefs.Sensors.Any())
                {
                    foreach (SensorDef def in partAsDefs.Sensors)
                    {
                        _worker.SensorWorkers.AddOrUpdateSensor(def);
                    }
                    somethingChanged = true;
                }
                if (partAsDefs.AdhocActionTypes != null && partAsDefs.AdhocActionTypes.Any())
                {
                    foreach (AdhocActionTypeDef def in partAsDefs.AdhocActionTypes)
                    {
                        _worker.SensorWorkers.AddOrUpdateAdhocActionType(def);
                    }
                    somethingChanged = true;
                }
                if (partAsDefs.AdhocActions != null && partAsDefs.AdhocActions.Any())
                {
                    foreach (AdhocActionDef def in partAsDefs.AdhocActions)
                    {
                        _worker.SensorWorkers.AddOrUpdateAdhocAction(def);
                    }

                    somethingChanged = true;
                }

                Dictionary<string, string> assembliesToDownload = new Dictionary<string, string>();
                if (partAsDefs.Binaries != null && partAsDefs.Binaries.Any())
                {
                    string assemblyFolder = ItemWorker.GetAssemblyFolder();
                    // Each entry pairs a binary name with its hash.
                    foreach (KeyValuePair<string, string> pair in partAsDefs.Binaries)
                    {
                        AssemblyFactory.ExistEnum result = AssemblyFactory.ExistsWithSameHash(assemblyFolder, new Tuple<string, string>(pair.Key, pair.Value));
                        switch (result)
                        {
                            // A binary that is absent only needs downloading.
                            case AssemblyFactory.ExistEnum.NotPresent:
                                somethingChanged = true;
                                assembliesToDownload.Add(pair.Key, pair.Value);
                                break;
                            // A binary whose hash differs is downloaded, and also marks assembly
                            // loading as changed.
                            case AssemblyFactory.ExistEnum.PresentHashMismatch:
                                somethingChanged = true;
                                assemblyLoadingChanged = true;
                                assembliesToDownload.Add(pair.Key, pair.Value);
                                break;
                            case AssemblyFactory.ExistEnum.PresentHashMatch:
                                break;
                            default:
                                throw new ArgumentOutOfRangeException(string.Format("Unknown ExistsEnum value {0}.", result));
                        }
                    }
                }

                // When every section is empty and all binaries match, nothing is refreshed.
                if (somethingChanged)
                {
                    _worker.SensorWorkers.RefreshSensorWorkers(assemblyLoadingChanged, credentialsReceivedFromService, assembliesToDownload, log);
                }
            }
        }

        private static ILog Log = LogManager.GetLogger(typeof(DefsListener));
    }
}
