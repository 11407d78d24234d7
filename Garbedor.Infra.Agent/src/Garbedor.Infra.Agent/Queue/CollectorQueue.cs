/*
 * Thread-safe FIFO buffer for one kind of outgoing message part. Producers call Append, and the
 * transmit path drains items in arrival order, either up to a cap or entirely, turning each into a
 * SerializedMessagePart. Draining removes items from the queue, so each item is handed out only
 * once.
 */
using System.Collections.Generic;
using System.Linq;
using Garbedor.Shared.Messaging;
using Garbedor.Infra.Shared.Messaging;
using System;

namespace Garbedor.Infra.Agent.Queue {

    internal class CollectorQueue<T> where T : IMessagePart {

        private readonly Queue<T> _items = new Queue<T>();

        internal void Append(T item) {
            lock (this) {
                _items.Enqueue(item);
            }
        }

        internal bool IsEmpty() {
            lock (this) {
                return _items.Count == 0;
            }
        }

        internal int Count {
            get {
                return _items.Count;
            }
        }

        internal IEnumerable<SerializedMessagePart> GetSerializedMessageParts(int maxNumberOfMessages) {
            lock (this) {

                var result = new List<SerializedMessagePart>();

                // Stops at the cap or when the queue runs out; a cap of 0 or less returns an empty
                // list and leaves every item queued.
                while (result.Count < maxNumberOfMessages && _items.Any()) {
                    var item = _items.Dequeue();
                    result.Add(ToSerializedMessagePart(item));
                }

                return result;
            }
        }

        /// <summary>
        /// Drains every queued item, however many there are.
        /// </summary>
        internal IEnumerable<SerializedMessagePart> GetSerializedMessageParts() {
            lock (this) {
                var result = new List<SerializedMessagePart>();

                while (_items.Any()) {
                    var item = _items.Dequeue();
                    result.Add(ToSerializedMessagePart(item));
                }

                return result;
            }
        }

        private SerializedMessagePart ToSerializedMessagePart(T item)
        {
            return new SerializedMessagePart(item);
        }

    }

}
