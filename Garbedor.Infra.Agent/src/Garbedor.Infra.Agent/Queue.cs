/*
 * FIFO of outgoing message parts, guarded by locking the queue. Producers call Append, and the
 * communication side drains the queue, either fully or up to a limit, wrapping each item as a
 * serialized message part. Drained items are removed, so each part is handed out once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    internal class CollectorQueue<T> where T:IMessagePart
    {
        private readonly Queue<T> _items = new Queue<T>();


        internal void Append(T item)
        {
            lock (this)
            {
                _items.Enqueue(item);
            }
        }

        /// <returns>Could return an empty list, so deal with that </returns>
        internal IEnumerable<SerializedMessagePart> GetSerializedMessageParts(int maxNumberOfMessages)
        {
            lock (this)
            {
                List<SerializedMessagePart> returnValue = new List<SerializedMessagePart>();
                
                while (returnValue.Count  < maxNumberOfMessages && _items.Any())
                        returnValue.Add(ToSerializedMessagePart(_items.Dequeue()));
                
                return returnValue;
            }
        }

        /// <summary>
        /// Drains every item in queue order.
        /// </summary>
        internal IEnumerable<SerializedMessagePart> GetSerializedMessageParts()
        {
            lock (this)
            {
                List<SerializedMessagePart> returnValue = new List<SerializedMessagePart>();

                while (_items.Any())
                    returnValue.Add(ToSerializedMessagePart(_items.Dequeue()));

                return returnValue;
            }
        }

        private SerializedMessagePart ToSerializedMessagePart(T item)
        {
            return new SerializedMessagePart(item);
        }
    }
}
