/*
 * Gathers everything the agent must send into one ordered batch. Producers push items into
 * per-type queues through the Append methods. GetMessagePartsToBeTransmitted first moves queued
 * items into three staged lists (priority, device results and log entries), then returns the
 * priority parts, then the device results, then at most two log parts. Building a batch does not
 * empty the staged lists; they survive until Clear replaces them, so parts that were not
 * transmitted are offered again on the next call. A separate flag records whether immediate
 * communication has been requested.
 */
using Garbedor.ServiceGuard.Lib;
using System.Collections.Generic;
using Garbedor.Shared.Messaging;
using Garbedor.Infra.Shared.Messaging;
using System.Linq;
using Microsoft.Extensions.Logging;
using Garbedor.Infra.Agent.Collector;
using Garbedor.Infra.Agent.Sensor;
using System;

namespace Garbedor.Infra.Agent.Queue {

    public class MessagePartQueue : IMessageQueue {

        private readonly Lock<bool> _requiresImmediateCommunication = new Lock<bool>(false);
        /// <summary>
        /// Staged parts carried from call to call; Clear swaps in new lists.
        /// </summary>
        private List<SerializedMessagePart> _priorityMessageParts = new List<SerializedMessagePart>();
        private List<SerializedMessagePart> _normalMessageParts= new List<SerializedMessagePart>();
        private List<SerializedMessagePart> _logEntryParts = new List<SerializedMessagePart>();

        private readonly CollectorQueue<DeviceResultPart> _deviceResultQueue = new CollectorQueue<DeviceResultPart>();
        private readonly CollectorQueue<AdhocActionResult> _adhocActionResultQueue = new CollectorQueue<AdhocActionResult>();
        private readonly SensorStatusChangeQueue _sensorStatusChangeQueue = new SensorStatusChangeQueue();
        private readonly RequestDefQueue _requestDefQueue = new RequestDefQueue();
        private readonly CollectorQueue<LogEntry> _logEntryQueue = new CollectorQueue<LogEntry>();
        private readonly CollectorQueue<AgentUpdateMessage> _agentUpdateQueue = new CollectorQueue<AgentUpdateMessage>();

        public void AppendDeviceResult(DeviceResultPart item) {
            _deviceResultQueue.Append(item);
        }
        public void AppendAdhocActionResult(AdhocActionResult item) {
            _adhocActionResultQueue.Append(item);
        }
        public void AppendSensorStatusChange(SensorStatusChange item) {
            _sensorStatusChangeQueue.Append(item);
        }
        public void AppendRequestDef(RequestDef item) {
            _requestDefQueue.Append(item);
        }
        public void AppendLogMessage(LogEntry item) {
            _logEntryQueue.Append(item);
        }
        public void AppendAgentUpdate(AgentUpdateMessage result) {
            _agentUpdateQueue.Append(result);
        }

        /// <summary>
        /// Moves everything currently queued into the staged lists and adds status or
        /// definition-check parts as needed.
        /// </summary>
        private void CollectAvailableMessageParts(CollectorHandler.StatusToCommunicate status, SensorWorkers sensors, bool needsCheckDef, ILogger logger) {

            // always include any request for source code
            var requestDefMessageParts = _requestDefQueue.GetSerializedMessageParts();

            // Pending definition requests take the place of a CheckDefs part, so in one call
            // either the requests or the CheckDefs part is staged, never both.
            if (requestDefMessageParts.Any()) {

                logger.LogDebug($"Added {requestDefMessageParts.Count()} request definition messages");
                _priorityMessageParts.AddRange(requestDefMessageParts);

            } else if (needsCheckDef) {

                logger.LogDebug("Add a check definition message to check all available definitions");
                // The CheckDefs part carries the combined hash of all sensors.
                _priorityMessageParts.Add(new SerializedMessagePart(new CheckDefs { SensorHash = sensors.SensorHashTotal }));

            }

            logger.LogDebug($"Added {_logEntryQueue.Count} log entries");
            _logEntryParts.AddRange(_logEntryQueue.GetSerializedMessageParts());

            // the second priority is updating the agent
            logger.LogDebug($"Added a total of {_agentUpdateQueue.Count} update queue messages");
            _priorityMessageParts.AddRange(_agentUpdateQueue.GetSerializedMessageParts());


            // the third priority are the device results
            // keep them together to increase the chances of all messages in one device result being sent out
            if (!_normalMessageParts.Any()) {

                // The cap grows with the device count; see CalculateMaxNumberOfMessages.
                var maxNumberOfMessages = CalculateMaxNumberOfMessages(sensors.GetAllDeviceWorkers().Count);
                var result = _normalMessageParts.Count;

                _normalMessageParts.AddRange(_deviceResultQueue.GetSerializedMessageParts(maxNumberOfMessages));

                logger.LogDebug($"Added a total of {_normalMessageParts.Count - result} device result messages");
            }

            logger.LogDebug($"Added a total of {_sensorStatusChangeQueue.Count} sensor status change messages");
            _priorityMessageParts.AddRange(_sensorStatusChangeQueue.GetSerializedMessageParts());

            logger.LogDebug($"Added a total of {_adhocActionResultQueue.Count} sensor status change messages");
            _priorityMessageParts.AddRange(_adhocActionResultQueue.GetSerializedMessageParts());

            // Stop and Pause append an agent status part after the other priority parts. An
            // unrecognized status throws, but by then the queues have already been drained into
            // the staged lists.
            switch (status) {
                case CollectorHandler.StatusToCommunicate.Stop:
                    _priorityMessageParts.Add(new SerializedMessagePart(new AgentStatusChange { Status = AgentStatus.stopped }));
                    break;
                case CollectorHandler.StatusToCommunicate.Pause:
                    _priorityMessageParts.Add(new SerializedMessagePart(new AgentStatusChange { Status = AgentStatus.paused }));
                    break;
                case CollectorHandler.StatusToCommunicate.Normal:
                    break;
                default:
                    throw new InvalidOperationException($"Unknown status {status}.");
            }

        }

        /// <summary>
        /// Two messages per device plus ten; for example, 5 devices give 20 and no devices give 10.
        /// </summary>
        private int CalculateMaxNumberOfMessages(int numberOfDevices) {
            return (2 * numberOfDevices) + 10;
        }

        /// <summary>
        /// Builds the batch to send. Because the staged lists are not cleared here, calling this
        /// twice without Clear returns the earlier parts again, plus anything newly collected.
        /// </summary>
        public List<SerializedMessagePart> GetMessagePartsToBeTransmitted(CollectorHandler.StatusToCommunicate status, SensorWorkers sensors, MessagingDateTime now, bool firstTimeCallForThisAccount, bool needsCheckDef, ILogger logger) {

            CollectAvailableMessageParts(status, sensors, needsCheckDef, logger);

            // On the first call for an account, priority and device parts are dropped and replaced
            // by a single CheckDefs part. The queues were already drained, so the dropped parts
            // are not re-queued; staged log entries are kept.
            if (firstTimeCallForThisAccount) {
                _priorityMessageParts.Clear();
                _normalMessageParts.Clear();
                _priorityMessageParts.Add(new SerializedMessagePart(new CheckDefs { SensorHash = sensors.SensorHashTotal }));
            }

            var resultList = new List<SerializedMessagePart>();
            resultList.AddRange(_priorityMessageParts);
            resultList.AddRange(_normalMessageParts);

            // With three or more staged log entries, only the first is sent, followed by a
            // synthesized summary entry. For example, 5 entries yield the first entry plus one
            // reading "4 more entries were logged." One or two entries are sent as they are.
            if (_logEntryParts.Count > 2) {
                resultList.Add(_logEntryParts[0]);
                resultList.Add(new SerializedMessagePart(new LogEntry { TimestampUtc = now, ErrorCode = 1, ErrorLevel = ErrorLevel.AppError, Details = $"{_logEntryParts.Count - 1} more entries were logged." }));
            } else {
                resultList.AddRange(_logEntryParts);
            }

            return resultList;
        }

        /// <summary>
        /// Counts queued items only, not staged parts, and leaves out the log entry queue.
        /// </summary>
        public int Count {
            get {
                return _deviceResultQueue.Count
                     + _adhocActionResultQueue.Count
                     + _requestDefQueue.Count
                     + _sensorStatusChangeQueue.Count
                     + _agentUpdateQueue.Count;
            }
        }

        /// <summary>
        /// Same scope as Count: staged parts and queued log entries do not make the queue
        /// non-empty.
        /// </summary>
        public bool IsEmpty() {
            return _deviceResultQueue.IsEmpty()
                    && _adhocActionResultQueue.IsEmpty()
                    && _requestDefQueue.IsEmpty()
                    && _sensorStatusChangeQueue.IsEmpty()
                    && _agentUpdateQueue.IsEmpty();
        }

        /// <summary>
        /// Resets only the staged lists; items still waiting in the per-type queues stay queued.
        /// </summary>
        public void Clear() {
            _priorityMessageParts = new List<SerializedMessagePart>();
            _normalMessageParts = new List<SerializedMessagePart>();
            _logEntryParts = new List<SerializedMessagePart>();
        }

        public void RequireImmediateCommunication(bool value) {
            _requiresImmediateCommunication.Set(value);
        }

        public bool RequiresImmediateCommunication() {
            return _requiresImmediateCommunication.Get();
        }

    }

}
