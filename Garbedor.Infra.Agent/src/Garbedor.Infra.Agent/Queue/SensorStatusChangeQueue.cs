/*
 * Holds at most one pending status change per sensor. A newer change for the same SensorId
 * replaces the older one, and draining returns the surviving changes as message parts and empties
 * the list.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent.Queue {
    internal class SensorStatusChangeQueue {

        private readonly List<SensorStatusChange> _sensorStatusChanges = new List<SensorStatusChange>();

        internal void Append(SensorStatusChange sensorStatusChange) {

            lock (this) {
                // Dropping the earlier entry and appending the new one moves that sensor to the
                // end, so the list is ordered by each sensor's latest append; for example, changes
                // for A, B, then A again leave B, A.
                _sensorStatusChanges.RemoveAll((SensorStatusChange c) => {
                    return c.SensorId == sensorStatusChange.SensorId;
                });

                _sensorStatusChanges.Add(sensorStatusChange);
            }

        }

        internal bool IsEmpty() {
            lock (this) {
                return _sensorStatusChanges.Count == 0;
            }
        }

        internal int Count {
            get {
                return _sensorStatusChanges.Count;
            }
        }

        internal IEnumerable<SerializedMessagePart> GetSerializedMessageParts() {
            lock (this) {
                var messageParts = _sensorStatusChanges.ConvertAll(new Converter<SensorStatusChange, SerializedMessagePart>(c => new SerializedMessagePart(c)));
                _sensorStatusChanges.Clear();
                return messageParts;
            }
        }

    }

}
