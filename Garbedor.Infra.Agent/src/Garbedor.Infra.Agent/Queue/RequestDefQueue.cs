/*
 * Set-like buffer of pending definition requests. Append ignores a request whose Type, Id and Hash
 * all match one already pending. GetSerializedMessageParts converts every pending request to a
 * message part and empties the buffer in one locked step.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent.Queue {
    internal class RequestDefQueue {

        private List<RequestDef> _requestDefs = new List<RequestDef>();

        internal void Append(RequestDef requestDef) {
            lock (this) {
                if (!Exists(requestDef)) {
                    _requestDefs.Add(requestDef);
                }
            }
        }

        internal bool IsEmpty() {
            lock (this) {
                return _requestDefs.Count == 0;
            }
        }

        internal int Count
        {
            get
            {
                return _requestDefs.Count;
            }
        }

        /// <summary>
        /// Linear scan over pending requests; the caller must hold the lock, as Append does.
        /// </summary>
        private bool Exists(RequestDef requestDef) {

            foreach (var item in _requestDefs) {
                if (item.Type == requestDef.Type && item.Id == requestDef.Id && item.Hash == requestDef.Hash) {
                    return true;
                }
            }

            return false;
        }

        internal IEnumerable<SerializedMessagePart> GetSerializedMessageParts() {
            lock (this) {
                // ConvertAll builds a new list, so clearing the buffer afterwards does not empty
                // the returned parts.
                var messageParts = _requestDefs.ConvertAll(new Converter<RequestDef, SerializedMessagePart>(r => new SerializedMessagePart(r)));
                _requestDefs.Clear();
                return messageParts;
            }
        }
    }
}
