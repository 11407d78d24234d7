/*
 * Buffers sensor status changes between sends, keeping only the newest change per sensor ID.
 * GetSerializedMessageParts drains the buffer into message parts. Both methods lock the instance
 * so that appends and drains do not interleave.
 */
using System.Collections.Generic;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    internal class SensorStatusChangeQueue
    {
        internal void Append(SensorStatusChange sensorStatusChange)
        {
            lock (this)
            {
                // Removing before adding moves a re-reported sensor to the end of the list.
                _sensorStatusChanges.RemoveAll(c => c.SensorId == sensorStatusChange.SensorId);
                _sensorStatusChanges.Add(sensorStatusChange);
            }
        }


        internal IEnumerable<SerializedMessagePart> GetSerializedMessageParts()
        {
            lock (this)
            {
                List<SerializedMessagePart> messageParts = _sensorStatusChanges.ConvertAll(c => new SerializedMessagePart(c));
                
                _sensorStatusChanges.Clear();
                
                return messageParts;
            }
            
        }

        private List<SensorStatusChange> _sensorStatusChanges = new List<SensorStatusChange>();
    }
}
