/*
 * Buffers binary and other RequestDefs without duplicates, under a lock, until they are drained in
 * one step into serialized message parts.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    internal class RequestDefQueue
    {
        private List<RequestDef> _requestDefs = new List<RequestDef>();

        internal void Append(RequestDef requestDef)
        {
            lock (this)
            {
                // Exists runs inside the same lock, and treats a request as a duplicate only when
                // Type, Id and Hash all match; the scan is linear.
                if (!Exists(requestDef))
                {
                    _requestDefs.Add(requestDef);
                }
            }
        }

        private bool Exists(RequestDef requestDef)
        {
            foreach (RequestDef def in _requestDefs)
            {
                if (def.Type == requestDef.Type && def.Id == requestDef.Id && def.Hash == requestDef.Hash)
                {
                    return true; // it already exists
                }
            }
            return false; // could not be found
        }

        internal IEnumerable<SerializedMessagePart> GetSerializedMessageParts()
        {
            // Converting and clearing under one lock means a request appended concurrently is
            // either in this batch or kept for the next, never lost or sent twice. An empty queue
            // yields an empty list.
            lock (this)
            {
                var converted = _requestDefs.ConvertAll(r => ToSerializedMessagePart(r));
                _requestDefs.Clear();
                return converted;
            }
        }

        private SerializedMessagePart ToSerializedMessagePart(RequestDef r)
        {
            return new SerializedMessagePart(r);
        }
    }
}
