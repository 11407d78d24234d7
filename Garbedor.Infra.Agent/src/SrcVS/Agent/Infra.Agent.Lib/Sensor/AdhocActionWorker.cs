/*
 * Runs one action that the service requests, once. StartIfPossible loads the action definition,
 * its type definition and the credentials it needs. Anything missing is requested from the service
 * through the queue and checked again on a later call; once everything is present the wrapper is
 * initialized and the worker becomes Started and available. Execute then runs the action under
 * _lockObject, queues a final AdhocActionResult holding either the JSON result or the exception
 * details, removes the action from the sensor workers and moves to StoppedForDelete, so the worker
 * does not run again. AnyDefIsChanged lets the caller notice changed hashes and reload the action
 * through StopForUpdate.
 */
using System;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Agent.Queue;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.ServiceGuard.Lib;
using Microsoft.Extensions.Logging;
using Garbedor.Infra.Shared;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Agent.Sensor;

public class AdhocActionWorker : ItemWorker
{
    /// <summary>
    /// Set by each StartIfPossible pass that finds the definition, and null until then.
    /// </summary>
    private AdhocActionDef _adhocActionDef;
    private AdhocActionTypeDef _adhocActionTypeDef;
    /// <summary>
    /// Created by LoadAdhocAction and dropped by UnloadAdhocAction, so Execute only sees it while
    /// the state is Started.
    /// </summary>
    private AdhocActionWrapper _adhocActionWrapper;

    /// <summary>
    /// True only from a successful start until the end of Execute, and exposed as TaskIsAvailable
    /// so the scheduler picks the worker up.
    /// </summary>
    private readonly Lock<bool> _taskIsAvailable = new(false);
    /// <summary>
    /// Serializes StartIfPossible, Execute and StopForUpdate, so a run cannot overlap a reload of
    /// the wrapper.
    /// </summary>
    private readonly object _lockObject = new();

    internal Guid AdhocActionId { get; private set; }

    /// <summary>
    /// Only stores the id; definitions and the wrapper are loaded later by StartIfPossible.
    /// </summary>
    internal AdhocActionWorker(Guid adhocActionId, ISensorWorkers sensors, IMessageQueue queue, CredentialStore credentials, ILogger<AdhocActionWorker> logger) : base(sensors, queue, credentials,
        logger)
    {
        AdhocActionId = adhocActionId;
    }

    public override Guid TaskGuid => AdhocActionId;

    protected override void Execute(object o)
    {
        try
        {
            lock (_lockObject)
            {
                // The worker may have been stopped for maintenance after it was scheduled; in that
                // case nothing is sent and nothing is deleted.
                if (_state != ItemWorkerState.Started)
                {
                    return;
                }

                try
                {
                    string result;
                    using (new ActionTracker(_adhocActionDef.AdhocActionId, "AdhocAction-Execute"))
                    {
                        // The action receives the service's local time offset, not the offset of
                        // this machine.
                        result = _adhocActionWrapper.Execute(_sensors.GetServiceTime().LocalTimeOffset);
                    }

                    // The timestamp is taken from the service clock after the action has returned.
                    var timestampUtc = _sensors.GetServiceTime().GetCurrentTimeAtService();

                    // Each execution produces exactly one result, so it is always flagged as
                    // final.
                    SendResultToService(_adhocActionDef.AdhocActionId, result, null, timestampUtc, true);
                }
                catch (Exception ex)
                {
                    // On failure Result is null and the exception is serialized to JSON as
                    // ExceptionText, which makes SendResultToService set IsException.
                    var timestampUtc = _sensors.GetServiceTime().GetCurrentTimeAtService();

                    _logger.LogError(ex, $"Error in execute method of adhoc action {AdhocActionId}");
                    SendResultToService(_adhocActionDef.AdhocActionId, null,
                        Garbedor.Shared.Messaging.JsonEngine.ToJson(ExceptionDetails.Create(ex, _ => null)),
                        timestampUtc, true);
                }

                // Runs after both success and failure: availability goes off, the action is
                // deleted and the state becomes StoppedForDelete, so StartIfPossible will not
                // restart it.
                _taskIsAvailable.Set(false);
                _sensors.DeleteAdhocAction(AdhocActionId);
                StopForDelete(null);
            }
        }
        catch (Exception ex)
        {
            // Catches failures of the cleanup steps, which the inner catch does not cover.
            _logger.LogError(ex, $"Error in executing adhoc action {AdhocActionId}");
        }
    }

    /// <summary>
    /// Builds the result message; IsException is derived from exceptionText, so a whitespace-only
    /// text counts as no exception.
    /// </summary>
    private void SendResultToService(Guid adhocActionId, string result, string exceptionText, DateTime timestamp, bool isFinalResult)
    {
        var deviceResult = new AdhocActionResult
        {
            AdhocActionId = adhocActionId,
            TimestampUtc = new MessagingDateTime(timestamp),
            Result = result,
            ExceptionText = exceptionText,
            IsFinalResult = isFinalResult,
            IsException = !String.IsNullOrWhiteSpace(exceptionText)
        };
        _queue.AppendAdhocActionResult(deviceResult);
        // Asks for a prompt exchange with the service so the result is not held until the next
        // regular cycle.
        _sensors.RequireImmediateCommunication();
    }

    public override bool TaskIsAvailable => _taskIsAvailable.Get();

    /// <summary>
    /// The ref flag is only ever set to true, never reset, so a caller can pass the same flag to
    /// several workers and send once if any of them queued a request.
    /// </summary>
    internal void StartIfPossible(ref bool requireImmediateCommunicationToService)
    {
        lock (_lockObject)
        {
            try
            {
                switch (_state)
                {
                    case ItemWorkerState.StoppedForFirstLoad:
                    case ItemWorkerState.StoppedForMaintenance:

                        var requirementsCompleted = true;
                        _adhocActionDef = _sensors.GetAdhocActionDef(AdhocActionId);
                        // The action no longer exists, so the worker goes straight to
                        // StoppedForDelete instead of waiting.
                        if (_adhocActionDef == null)
                        {
                            requirementsCompleted = false;
                            _state = ItemWorkerState.StoppedForDelete;
                            break;
                        }

                        _adhocActionTypeDef = _sensors.GetAdhocActionTypeDef(_adhocActionDef.AdhocActionTypeId,
                            _adhocActionDef.AdhocActionTypeHash);
                        // The missing type is requested by id and hash, but the credential check
                        // below still runs, so every missing item is requested in one pass.
                        if (_adhocActionTypeDef == null)
                        {
                            _queue.AppendRequestDef(new RequestDef
                            {
                                Type = RequestDef.RequestDefPartType.AdhocActionType,
                                Id = _adhocActionDef.AdhocActionTypeId,
                                Hash = _adhocActionDef.AdhocActionTypeHash
                            });
                            requirementsCompleted = false;
                            requireImmediateCommunicationToService = true;
                        }

                        if (_adhocActionDef?.NeededCredentialKeys != null)
                        {
                            foreach (string credentialKey in _adhocActionDef.NeededCredentialKeys)
                            {
                                if (!_credentials.CredentialInfoIsPresent(credentialKey))
                                {
                                    _queue.AppendRequestDef(new RequestDef
                                    { Type = RequestDef.RequestDefPartType.Credentials, Name = credentialKey });
                                    requirementsCompleted = false;
                                    requireImmediateCommunicationToService = true;
                                }
                            }
                        }

                        // The state stays as it was, so the next StartIfPossible call repeats
                        // these checks.
                        if (!requirementsCompleted)
                        {
                            // trying again later
                            break;
                        }

                        // if all is well, try to do an initialize
                        LoadAdhocAction();
                        // If LoadAdhocAction throws, these lines are skipped, the catch below logs
                        // the error, and the worker stays stopped and is retried on the next call.
                        _taskIsAvailable.Set(true);
                        _state = ItemWorkerState.Started;
                        _logger.LogInformation($"Started AdhocAction {AdhocActionId}");
                        break;
                    default:
                        // Thrown inside the try, so an unexpected state is only logged.
                        throw new InvalidOperationException($"Unknown state {_state}.");
                    case ItemWorkerState.Started:
                    case ItemWorkerState.StoppedForDelete:
                        // start not applicable on these states
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Unable to start Adhoc action {AdhocActionId}");
            }
        }
    }

    /// <summary>
    /// Reports true when the action was deleted or either its own hash or its type hash differs
    /// from the loaded definition; exceptions are passed on to the caller.
    /// </summary>
    internal bool AnyDefIsChanged()
    {
        try
        {
            var actionDef = _sensors.GetAdhocActionDef(AdhocActionId);
            if (actionDef == null)
            {
                return true; // deleted
            }

            if (actionDef.AdhocActionHash != _adhocActionDef.AdhocActionHash)
            {
                return true; // changed
            }

            if (actionDef.AdhocActionTypeHash != _adhocActionDef.AdhocActionTypeHash)
            {
                return true; // changed
            }

            return false;
        }
        catch (Exception)
        {
            // could be that the monitor is in the middle of building the effecient list of definitions
            throw;
        }
    }

    /// <summary>
    /// Allowed only from Started; from any other state DemandValidState throws, the error is logged
    /// and the state is left unchanged.
    /// </summary>
    internal void StopForUpdate(object data)
    {
        try
        {
            lock (_lockObject)
            {
                DemandValidState(ItemWorkerState.Started);

                // Dropping the wrapper forces the next StartIfPossible to build and initialize a
                // fresh one.
                UnloadAdhocAction();

                _state = ItemWorkerState.StoppedForMaintenance;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in stopping adhoc action {AdhocActionId} for update");
        }
    }

    /// <summary>
    /// Sets StoppedForDelete from any state, without a state check.
    /// </summary>
    internal void StopForDelete(object data)
    {
        try
        {
            lock (this)
            {
                _state = ItemWorkerState.StoppedForDelete;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in stopping adhoc action {AdhocActionId} for delete");
        }
    }

    /// <summary>
    /// Initializes a new wrapper inside this worker's load context with the type's binary name and
    /// class, the definition and the credentials picked by NeededCredentialKeys.
    /// </summary>
    private void LoadAdhocAction()
    {
        var credentials = _credentials.GetSetOfCredentialInfosForSensor(_adhocActionDef.NeededCredentialKeys);

        _adhocActionWrapper = new AdhocActionWrapper(_adhocActionDef.AdhocActionId);
        string exceptionText;
        using (new ActionTracker(_adhocActionDef.AdhocActionId, "AdhocAction-Initialize"))
        {
            _adhocActionWrapper.Initialize(_context, _adhocActionTypeDef.Binary.Name,
                _adhocActionTypeDef.Class,
                _adhocActionDef.Definition, credentials, _logger,
                out exceptionText);
        }

        // Initialize reports failure through exceptionText instead of throwing, so a non-empty
        // text is turned into a SensorException here.
        if (!String.IsNullOrEmpty(exceptionText))
        {
            throw new SensorException(SensorException.ObjectTypeEnum.AdhocAction, _adhocActionDef.AdhocActionId, "Initialize", exceptionText);
        }
    }

    private void UnloadAdhocAction()
    {
        if (_adhocActionWrapper != null)
        {
            _adhocActionWrapper = null;
        }
    }
}
