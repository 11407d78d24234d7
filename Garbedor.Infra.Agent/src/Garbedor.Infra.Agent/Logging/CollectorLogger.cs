/*
 * Logger that turns each enabled log call into a LogEntry and appends it to the message queue
 * instead of writing it locally. Only Information level and above are accepted, and scopes are not
 * supported.
 */
#region Using

using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Garbedor.Infra.Agent.Queue;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.Shared.Messaging;

#endregion

namespace Garbedor.Infra.Agent.Logging;

public class CollectorLogger : ILogger
{
    private readonly string _name;
    private readonly CollectorLoggerConfiguration _config;
    private readonly IMessageQueue _queue;

    public CollectorLogger(
        string name,
        CollectorLoggerConfiguration config,
        [NotNull] IMessageQueue queue)
    {
        _name = name;
        _config = config;
        _queue = queue;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        // The formatter is not called; the entry is built from the level, the event id, the
        // exception and the raw state.
        LogEntry entry = LogEntryCreator.CreateLogEntry(logLevel, eventId, exception, state);
        _queue.AppendLogMessage(entry);
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // Trace and Debug are dropped, so LogDebug calls elsewhere never reach the queue through
        // this logger.
        return logLevel >= LogLevel.Information;
    }

    public IDisposable BeginScope<TState>(TState state)
    {
        // Returns null, so BeginScope adds no scope to later entries.
        return null;
    }
}
