/*
 * Turns a logger call into a messaging LogEntry. An exception is turned into JSON details;
 * otherwise the text of the state is used. The log level is mapped to an ErrorLevel and the event
 * id becomes the error code.
 */
using Microsoft.Extensions.Logging;
using Garbedor.Shared.Messaging;

namespace Garbedor.ServiceGuard.Lib.PipeCommunication;

public static class LogEntryCreator
{
    public static LogEntry CreateLogEntry<TState>(
        LogLevel logLevel,
        EventId eventId,
        Exception? exception,
        TState state)
    {
        // When an exception is present, the state text is not used at all; without one, state must
        // not be null because ToString is called on it.
        string message = exception != null
            ? JsonEngine.ToJson(ExceptionDetails.Create(exception, GetExtraInfo))
            : state!.ToString()!;

        return new LogEntry()
        {
            TimestampUtc = MessagingDateTime.Now,
            Details = message,
            ErrorCode = (short)eventId.Id,
            ErrorLevel = GetErrorLevel(logLevel)
        };
    }

    private static string? GetExtraInfo(Exception ex)
    {
        return null;
    }

    private static ErrorLevel GetErrorLevel(LogLevel logLevel)
    {
        // Trace, None and any other level not listed fall back to Debug.
        return logLevel switch
        {
            LogLevel.Critical => ErrorLevel.Critical,
            LogLevel.Error => ErrorLevel.Error,
            LogLevel.Warning => ErrorLevel.Warning,
            LogLevel.Information => ErrorLevel.Info,
            LogLevel.Debug => ErrorLevel.Debug,
            _ => ErrorLevel.Debug
        };
    }
}
