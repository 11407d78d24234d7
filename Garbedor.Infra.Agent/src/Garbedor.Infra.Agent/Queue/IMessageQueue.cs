/*
 * Contract for an outgoing message queue: typed append methods for results, status changes,
 * definition requests and log entries, plus an immediate-communication flag and an item count.
 */
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.Shared.Messaging;



namespace Garbedor.Infra.Agent.Queue
{
    public interface IMessageQueue
    {
        void AppendDeviceResult(DeviceResultPart item);
        void AppendAdhocActionResult(AdhocActionResult item);
        void AppendSensorStatusChange(SensorStatusChange item);
        void AppendRequestDef(RequestDef item);
        void AppendLogMessage(LogEntry item);
        void RequireImmediateCommunication(bool value);
        bool RequiresImmediateCommunication();
        int Count { get; }
    }
}
