/*
 * Dispatches incoming serialized message parts to one listener per part type, looked up by exact
 * runtime type. Create registers listeners for Defs and AgentControl. Parts are deserialized and
 * handled one at a time in the order given, and a failure in one part is logged without stopping
 * the rest.
 */
using System;
using System.Collections.Generic;
using log4net;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    internal class MessagePartHandler
    {
        private Dictionary<Type, IMessagePartListener> listeners;

        private MessagePartHandler(Dictionary<Type, IMessagePartListener> listeners)
        {
            this.listeners = listeners;
        }

        internal void HandleMessageParts(IEnumerable<SerializedMessagePart> serializedMessageParts, IndentedDebugLogger parentLog)
        {
            using (IndentedDebugLogger log = parentLog.Indent("HandleMessageParts"))
            {
                // Failures in deserializing a part, or in its listener, are caught per part and
                // logged, so later parts are still handled.
                foreach (SerializedMessagePart serializedMessagePart in serializedMessageParts)
                {
                    try
                    {
                        IMessagePart messagePart = serializedMessagePart.GetMessagePart();
                        HandleMessagePart(messagePart, log);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(string.Empty, ex);
                    }
                }
            }
        }

        private void HandleMessagePart(IMessagePart part, IndentedDebugLogger parentLog)
        {
            using (IndentedDebugLogger log = parentLog.Indent("HandleMessagePart"))
            {
                // Any failure, including an unknown part type, is wrapped in a
                // MessagePartException carrying the part, which the loop in HandleMessageParts
                // then logs.
                try
                {
                    IMessagePartListener listener = GetMessagePartListener(part.GetType());
                    if (listener == null)
                    {
                        throw new InvalidOperationException(string.Format("Unknown MessagePart type {0}.", part.GetType()));
                    }
                    listener.HandleMessagePart(part, log);
                }
                catch (Exception ex)
                {
                    throw new MessagePartException(part, ex);
                }
            }
        }

        /// <summary>
        /// The lookup matches exact types only, so a subclass of a registered type finds no
        /// listener. It returns null rather than throwing, so the caller can report the unknown
        /// type.
        /// </summary>
        private IMessagePartListener GetMessagePartListener(Type type)
        {
            if (listeners.ContainsKey(type))
            {
                return listeners[type];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The type-to-listener map is fixed at construction; handling a new part type needs a new
        /// entry here.
        /// </summary>
        internal static MessagePartHandler Create(Worker worker)
        {
            return new MessagePartHandler(new Dictionary<Type, IMessagePartListener> {
                                                {typeof(Defs), new DefsListener(worker)},
                                                {typeof(AgentControl), new AgentControlListener(worker)}
                                            });
        }

        private static ILog Log = LogManager.GetLogger(typeof(MessagePartHandler));
    }
}
