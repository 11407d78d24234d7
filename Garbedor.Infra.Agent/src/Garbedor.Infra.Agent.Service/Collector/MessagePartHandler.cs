/*
 * Routes message parts received from the collector to a listener chosen by the part's exact
 * runtime type: Defs go to DefsListener and AgentReleaseData to UpdateListener. Each serialized
 * part is deserialized and handled on its own. Any failure is logged, so the remaining parts are
 * still processed. A failure inside one part is wrapped in MessagePartException, which carries
 * that part's JSON.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Agent.Sensor;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.Shared.Messaging;
using Garbedor.ServiceGuard.Lib.StateManagement;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.ServiceGuard.Lib.PipeCommunication;

namespace Garbedor.Infra.Agent.Collector
{
    public class MessagePartHandler
    {
        private readonly ILogger _logger;
        private readonly Dictionary<Type, IMessagePartListener> _listeners;

        public MessagePartHandler(
            SensorWorkers sensors, 
            CredentialStore credentials, 
            StateManager state, 
            IPipe pipe,
            ILogger logger)
        {
            _logger = logger;

            // Lookup is by exact type, so a subclass of Defs or AgentReleaseData finds no
            // listener. The listeners are built once and reused for every part.
            _listeners = new Dictionary<Type, IMessagePartListener>
            {
                { typeof(Defs), new DefsListener(sensors, credentials, state, logger) },
                { typeof(AgentReleaseData), new UpdateListener(pipe, logger) }
            };
        }

        public void HandleMessageParts(IEnumerable<SerializedMessagePart> serializedMessageParts)
        {
            using (_logger.BeginScope($"HandleMessageParts"))
            {
                foreach (var msg in serializedMessageParts)
                {
                    try
                    {
                        // A deserialization failure here is caught by the same handler as a
                        // listener failure, and the loop moves on to the next part.
                        var part = msg.GetMessagePart();
                        HandleMessagePart(part);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Error in handling message parts received from collector");
                    }
                }
            }
        }

        private void HandleMessagePart(IMessagePart part)
        {
            using (_logger.BeginScope($"HandleMessagePart"))
            {
                try
                {
                    // An unknown type throws here and, like any listener exception, is wrapped
                    // below.
                    var listener = _listeners.ContainsKey(part.GetType()) ? _listeners[part.GetType()] : null;
                    if (listener == null)
                    {
                        throw new InvalidOperationException($"Unknown MessagePart type {part.GetType()}.");
                    }

                    listener.HandleMessagePart(part);
                }
                catch (Exception ex)
                {
                    throw new MessagePartException(part, ex);
                }
            }
        }
    }
}
