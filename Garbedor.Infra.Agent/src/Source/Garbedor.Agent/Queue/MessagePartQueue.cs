using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Agent.Log;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    /// <summary>
    /// We have two queues that need transmission:
    /// - Request priority: The ones where the service is waiting for
    /// - Normal: the DeviceResults
    /// 
    /// If the agent fails to transmit to the service, it will keep the parts in the outgoing buffer and retry with the next call.
    ///
    /// The exception is that once a certain amount of items is queued, no new items are appended, and instead a message that 
    /// there has been produced too much info will be produced.
    ///
    /// After transmission, the messages are removed.
    /// </summary>
    internal class MessagePartQueue
    {
        private List<SerializedMessagePart> _priorityMessageParts = new List<SerializedMessagePart>();
        private List<SerializedMessagePart> _normalMessageParts = new List<SerializedMessagePart>();
        private List<SerializedMessagePart> _logEntryParts = new List<SerializedMessagePart>();

        internal void CollectAvailableMessageParts(Worker worker, CommunicationWithAgentWorker.StatusToCommunicate status, bool firstTimeCallForThisAccount, out bool executeCheckDefs)
        {
            executeCheckDefs = false;
            // This call drains the RequestDefQueue, so each request is collected only once.
            var serializedMessageParts = worker.RequestDefQueue.GetSerializedMessageParts();
            // Pending requests take precedence. CheckDefs is queued only when this call collected
            // none, and only then is executeCheckDefs set.
            if (serializedMessageParts.Count() > 0)
            {
                _priorityMessageParts.AddRange(serializedMessageParts);
            }
            else
            {
                if (worker.NeedsCheckDefs())
                {
                    _priorityMessageParts.Add(new SerializedMessagePart(new CheckDefs() { SensorHash = worker.SensorWorkers.SensorHashTotal }));
                    executeCheckDefs = true;
                }
            }

            // Log entries accumulate across calls until Clear.
            _logEntryParts.AddRange(LogManager.GetSerializedMessagePartsFromLog());

            // The normal queue is refilled only after the previous batch has been cleared, so
            // unsent results are resent before new ones.
            if (!_normalMessageParts.Any())
            {
                int maxNumberOfMessages = CalculateMaxNumberOfMessages(worker.SensorWorkers.GetAllDeviceWorkers().Count);
                _normalMessageParts.AddRange(worker.DeviceResultQueue.GetSerializedMessageParts(maxNumberOfMessages));
            }

            _priorityMessageParts.AddRange(worker.SensorStatusChangeQueue.GetSerializedMessageParts());
            _priorityMessageParts.AddRange(worker.AdhocActionResultQueue.GetSerializedMessageParts());

            switch (status)
            {
                // Adds Stopping, then continues with the normal handling. On a first call for the
                // account, the Clear below also removes this status part.
                case CommunicationWithAgentWorker.StatusToCommunicate.stop:
                    _priorityMessageParts.Add(new SerializedMessagePart(new AgentStatusChange() { Status = AgentStatus.Stopping }));
                    goto case CommunicationWithAgentWorker.StatusToCommunicate.normal;
                case CommunicationWithAgentWorker.StatusToCommunicate.pause:
                    _priorityMessageParts.Add(new SerializedMessagePart(new AgentStatusChange() { Status = AgentStatus.Pausing }));
                    goto case CommunicationWithAgentWorker.StatusToCommunicate.normal;
                case CommunicationWithAgentWorker.StatusToCommunicate.normal:
                    if (firstTimeCallForThisAccount)
                    {
                        // we clear and force a CheckDefs, this way we can control how many sets of data are transmitted, in case we have a lot of time differences
                        _priorityMessageParts.Clear();
                        _normalMessageParts.Clear();
                        _priorityMessageParts.Add(new SerializedMessagePart(new CheckDefs() { SensorHash = worker.SensorWorkers.SensorHashTotal }));
                    }
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Unknown status {0}.", status));
            }
        }

        private int CalculateMaxNumberOfMessages(int numberOfDevices)
        {
            // For example, 5 devices allow 20 results; 0 devices still allow 10.
            return 2 * numberOfDevices + 10;
        }

        /// <summary>
        /// Builds the list without removing anything. Parts stay queued until Clear, so a failed
        /// transmission sends them again.
        /// </summary>
        internal List<SerializedMessagePart> GetMessagePartsToBeTransmitted(MessagingDateTime now)
        {
            var messageParts = new List<SerializedMessagePart>();

            messageParts.AddRange(_priorityMessageParts);
            messageParts.AddRange(_normalMessageParts);

            // With more than two entries, only the first is sent, followed by a summary. For
            // example, 5 entries give the first plus "4 more entries were logged." with ErrorCode
            // 1.
            if (_logEntryParts.Count <= 2)
            {
                messageParts.AddRange(_logEntryParts);
            }
            else
            {
                messageParts.Add(_logEntryParts[0]);
                messageParts.Add(new SerializedMessagePart(
                    new LogEntry()
                    {
                        TimestampUtc = now,
                        ErrorCode = 1,
                        ErrorLevel = ErrorLevel.Error,
                        Details = string.Format("{0} more entries were logged.", _logEntryParts.Count - 1)
                    }
                ));
            }

            return messageParts;
        }

        internal void Clear()
        {
            _priorityMessageParts = new List<SerializedMessagePart>();
            _normalMessageParts = new List<SerializedMessagePart>();
            _logEntryParts = new List<SerializedMessagePart>();
        }
    }
}
