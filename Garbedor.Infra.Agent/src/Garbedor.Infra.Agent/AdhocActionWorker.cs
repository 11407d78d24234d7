/*
 * Runs a one-off action once. StartIfPossible gathers the action definition, its type definition,
 * binaries and credentials, and queues requests to the service for whatever is absent. Only when
 * all are present does it load the action into a wrapper created through the worker's
 * AppDomainWrapper and mark the task available. Execute then runs the wrapper once, queues a final
 * result or the exception text, deletes the action from the sensor workers and moves to
 * stopped_for_delete so it is not run again. StartIfPossible, Execute and the stop methods all
 * lock on this instance, so their state changes are serialized.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Linq;
using Garbedor.Infra.Shared;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    internal class AdhocActionWorker : ItemWorker
    {
        
        /// <summary>
        /// AdhocActionId
        /// </summary>
        internal Guid AdhocActionId { get; private set; }
        
        /// <summary>
        /// AdhocActionDef
        /// </summary>
        private AdhocActionDef _adhocActionDef;
        
        /// <summary>
        /// AdhocActionTypeDef
        /// </summary>
        private AdhocActionTypeDef _adhocActionTypeDef;
        
        /// <summary>
        /// AdhocActionWrapper
        /// </summary>
        private AdhocActionWrapper _adhocActionWrapper;

        /// <summary>
        /// Set true once the action is loaded and started, and cleared after its single run. It is
        /// volatile because TaskIsAvailable reads it without the lock that guards the writes.
        /// </summary>
        private volatile bool _taskIsAvailable;

        /// <summary>
        /// Only stores the id and the owning worker; the definitions are fetched later by
        /// StartIfPossible.
        /// </summary>
        internal AdhocActionWorker(Guid adhocActionId, Worker worker)
        {
            AdhocActionId = adhocActionId;
            _worker = worker;
        }



        /// <summary>
        /// The task identity used for scheduling is the ad hoc action id itself.
        /// </summary>
        public override Guid TaskGuid
        {
            get { return AdhocActionId; }
        }

        /// <summary>
        /// Runs the loaded action once. The state check inside the lock returns early when the
        /// worker is not started, for example when an earlier Execute already moved it to
        /// stopped_for_delete. Any exception from running or queuing is logged and swallowed, and
        /// the finally block clears TaskIsRunning on every path so the task is not left marked as
        /// busy.
        /// </summary>
        public override void Execute(object o)
        {
            try
            {
                lock (this)
                {
                    if (_state != ItemWorkerState.started)
                        return;
                    
                    string exceptionText;
                    string result;

                    // The wrapper receives the service's local time offset and reports failure
                    // through exceptionText. The result is sent as a success only when that text
                    // is null or whitespace.
                    using (new ActionTracker(_adhocActionDef.AdhocActionId, "AdhocAction-Execute"))
                        result = _adhocActionWrapper.Execute(_worker.ServiceTime.LocalTimeOffset, out exceptionText);

                    //Got finished, so if it has results, send them to the service and remove the action
                    DateTime timestamp = _worker.ServiceTime.GetCurrentTimeAtService();

                    // Either the result or the exception text is sent, and both are flagged as
                    // final. An error is also logged as a SensorException that names the action
                    // and the Execute step.
                    if (String.IsNullOrWhiteSpace(exceptionText))
                        SendResultToService(_adhocActionDef.AdhocActionId, result, null, timestamp, true);
                    else
                    {
                        Log.Error(String.Empty, new SensorException(SensorException.ObjectTypeEnum.AdhocAction, _adhocActionDef.AdhocActionId, "Execute", exceptionText));
                        SendResultToService(_adhocActionDef.AdhocActionId, null, exceptionText, timestamp, true);
                    }

                    // These steps run only if running and queuing did not throw. Availability is
                    // cleared, the definition is deleted and the state becomes stopped_for_delete,
                    // so StartIfPossible will not reload the action. If an earlier step throws,
                    // the worker stays started and available, and it is tried again.
                    _taskIsAvailable            = false;
                    _worker.SensorWorkers.DeleteAdhocAction(AdhocActionId);

                    StopForDelete(null);
                }
            }
            catch (Exception ex)
            {
                //Something went wrong try to execute the adhoc action or trying to send the result back
                //Lets hope it works next time
                Log.Error(String.Empty, ex);
            }
            finally
            {
                TaskIsRunning                   = false;
            }
        }

        /// <summary>
        /// Queues a result part timestamped with service time. IsException is derived from the
        /// exception text, so whitespace-only text counts as no exception. Asking the worker for
        /// immediate communication means the result need not wait for the next planned request.
        /// </summary>
        private void SendResultToService(Guid adhocActionId, string result, string exceptionText, DateTime timestamp, bool isFinalResult)
        {
            _worker.AdhocActionResultQueue.Append(new AdhocActionResult
            {
                AdhocActionId = adhocActionId,
                TimestampUtc = new MessagingDateTime(timestamp),
                Result = result,
                ExceptionText = exceptionText,
                IsFinalResult = isFinalResult,
                IsException = !String.IsNullOrWhiteSpace(exceptionText)
            });

            _worker.RequireImmediateCommunication();
        }


        public override bool TaskIsAvailable { get { return _taskIsAvailable; } }

        /// <summary>
        /// Moves the worker from either stopped state to started when everything it needs is
        /// present. A missing action definition sends it straight to stopped_for_delete. A missing
        /// type definition, missing binaries or a missing credential each append a request to
        /// requestDefQueue and set requireImmediateCommunicationToService. In those cases the
        /// worker stays stopped and can be retried on a later call. The started and
        /// stopped_for_delete states are left unchanged.
        /// </summary>
        internal void StartIfPossible(RequestDefQueue requestDefQueue, ref bool requireImmediateCommunicationToService)
        {

            lock (this)
            {
                switch (_state)
                {
                    case ItemWorkerState.stopped_for_first_load:
                    case ItemWorkerState.stopped_for_maintenance:
                        bool canGoToStateStart = true;

                        _adhocActionDef = _worker.SensorWorkers.GetAdhocActionDef(AdhocActionId);

                        if (_adhocActionDef == null)
                        {
                            canGoToStateStart = false;
                            _state = ItemWorkerState.stopped_for_delete;
                            break;
                        }

                        _adhocActionTypeDef = _worker.SensorWorkers.GetAdhocActionTypeDef(_adhocActionDef.AdhocActionTypeId, _adhocActionDef.AdhocActionTypeHash);
                        if (_adhocActionTypeDef == null)
                        {

                            requestDefQueue.Append(new RequestDef
                            {
                                Type = RequestDef.RequestDefPartType.AdhocActionType,
                                Id = _adhocActionDef.AdhocActionTypeId,
                                Hash = _adhocActionDef.AdhocActionTypeHash
                            });

                            canGoToStateStart = false;
                            requireImmediateCommunicationToService = true;
                        }
                        else
                            RequestBinariesIfNotPresent(_adhocActionTypeDef, ref canGoToStateStart, ref requireImmediateCommunicationToService);
                        
                        // A null key list means no credentials are needed. Credentials are checked
                        // even when the type is missing, so all requests can go out together.
                        // Every absent key gets its own request: with keys A and B both missing,
                        // two ConnectionCredential requests are appended.
                        if (_adhocActionDef.NeededCredentialKeys != null)
                        {
                            // ReSharper disable LoopCanBeConvertedToQuery
                            foreach (string neededCredential in _adhocActionDef.NeededCredentialKeys)
                                // ReSharper restore LoopCanBeConvertedToQuery
                            {
                                if (!_worker.CredentialStore.CredentialInfoIsPresent(neededCredential))
                                {
                                    requestDefQueue.Append(new RequestDef
                                    {
                                        Type = RequestDef.RequestDefPartType.ConnectionCredential,
                                        Name = neededCredential
                                    });

                                    canGoToStateStart = false;
                                    requireImmediateCommunicationToService = true;
                                }
                            }
                        }

                        // If LoadAdhocAction throws, neither _taskIsAvailable nor _state is set,
                        // and the exception propagates to the caller.
                        if (canGoToStateStart)
                        {
                            LoadAdhocAction();
                            _taskIsAvailable = true;
                            _state = ItemWorkerState.started;
                        }

                        break;
                    case ItemWorkerState.started:
                        break;
                    case ItemWorkerState.stopped_for_delete:
                        break;
                    default:
                        throw new InvalidOperationException(String.Format("Unknown state {0}.", _state));
                }
            }
        }

        
        /// <summary>
        /// Compares the stored definition with the current one by the action hash and the type
        /// hash. A deleted definition also reports true. It takes no lock and reads _adhocActionDef
        /// as loaded by StartIfPossible.
        /// </summary>
        internal bool AnyDefIsChanged()
        {
            try
            {
                AdhocActionDef adhocActionDef = _worker.SensorWorkers.GetAdhocActionDef(AdhocActionId);

                //If the adhoc action itself is deleted, just return true. We will be stopped soon enough.
                if (adhocActionDef == null)
                    return true;
                if (adhocActionDef.AdhocActionHash != _adhocActionDef.AdhocActionHash)
                    return true;
                if (adhocActionDef.AdhocActionTypeHash != _adhocActionDef.AdhocActionTypeHash)
                    return true;

                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal bool IsStarted
        {
            get
            {
                return _state == ItemWorkerState.started;
            }
        }

        /// <summary>
        /// Valid only from started. If DemandValidState rejects the current state, the exception is
        /// logged and nothing changes. Otherwise the wrapper is dropped and the state becomes
        /// stopped_for_maintenance, so the next StartIfPossible loads the definitions and the
        /// action again.
        /// </summary>
        internal void StopForUpdate(object data)
        {
            try
            {
                lock (this)
                {
                    DemandValidState(ItemWorkerState.started);
                    UnloadAdhocAction();
                    _state = ItemWorkerState.stopped_for_maintenance;
                }
            }
            catch (Exception ex)
            {
                Log.Error(String.Empty, ex);
            }
        }

        /// <summary>
        /// Sets stopped_for_delete from any state without checking. Execute calls it while already
        /// holding this lock, which the reentrant monitor allows.
        /// </summary>
        internal void StopForDelete(object data)
        {
            try
            {
                lock (this)
                {
                    //Used when something goes wrong. May also be called afterwards, that is odd but shouldnt hurt
                    _state = ItemWorkerState.stopped_for_delete;
                }
            }
            catch (Exception ex)
            {
                Log.Error(String.Empty, ex);
            }
        }

        /// <summary>
        /// Resolves the credential infos for the needed keys and creates an AdhocActionWrapper with
        /// the assembly folder and the wrapper assembly path. It then initializes the wrapper with
        /// the type's assemblies, class name, the action definition and the credentials. An
        /// initialization failure comes back as text and becomes a SensorException naming the
        /// Initialize step, which aborts StartIfPossible before the state changes.
        /// </summary>
        private void LoadAdhocAction()
        {
            List<Tuple<string, string>> neededCredentialInfos = _worker.CredentialStore.GetSetOfCredentialInfosForSensor(_adhocActionDef.NeededCredentialKeys);
            string assemblyFolder = GetAssemblyFolder();

            _adhocActionWrapper = _worker.AppDomainWrapper.CreateInstanceInAppDomain<AdhocActionWrapper>(assemblyFolder, WrapperBase.GetSensorWrapperAssemblyPath());

            List<Tuple<string, string>> assemblyList = GetListOfAssemblies(_adhocActionTypeDef);
            string exceptionText;

            using (new ActionTracker(_adhocActionDef.AdhocActionId, "AdhocAction-Initialize"))
                _adhocActionWrapper.Initialize(assemblyFolder, assemblyList, _adhocActionTypeDef.Class, _adhocActionDef.Definition, neededCredentialInfos, out exceptionText);

            if (!String.IsNullOrEmpty(exceptionText))
                throw new SensorException(SensorException.ObjectTypeEnum.AdhocAction, _adhocActionDef.AdhocActionId, "Initialize", exceptionText);
        }


        /// <summary>
        /// Only drops the reference to the wrapper; no method is called on it.
        /// </summary>
        private void UnloadAdhocAction()
        {
            if (_adhocActionWrapper != null)
            {
                _adhocActionWrapper = null;
            }
        }

        private static ILog Log = LogManager.GetLogger(typeof(AdhocActionWorker));

    }
}
