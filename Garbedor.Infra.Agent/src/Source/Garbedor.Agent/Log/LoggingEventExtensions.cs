/*
 * Turns a log4net LoggingEvent into a LogEntry message part for the service. When an exception is
 * attached, the details are its exception details as JSON; otherwise they are the rendered
 * message. The timestamp is converted to UTC and the level is mapped onto five ErrorLevel buckets.
 */
using System;
using log4net.Core;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    internal static class LoggingEventExtensions
    {
        internal static SerializedMessagePart ToSerializedMessagePart(this LoggingEvent loggingEvent)
        {
            // Note: we *could* fill the ErrorCode, but then the Agent and the Service should know which errorCodes can occur and how to act on them

            string details;
            if (loggingEvent.ExceptionObject != null)
            {
                // GetExtraInfo is passed as a callback and returns null for every exception.
                details = JsonEngine.ToJson(ExceptionDetails.Create(loggingEvent.ExceptionObject, GetExtraInfo));
            }
            else
            {
                details = loggingEvent.RenderedMessage;
            }

            LogEntry entry = new LogEntry
            {
                Details = details,
                ErrorCode = 0,
                TimestampUtc = new MessagingDateTime(loggingEvent.TimeStamp.ToUniversalTime()),
                ErrorLevel = TranslateErrorLevel(loggingEvent.Level)
            };
            return new SerializedMessagePart(entry);
        }

        private static string GetExtraInfo(Exception ex)
        {
            return null;
        }

        /// <summary>
        /// Thresholds are checked from highest to lowest, so each level falls into the highest
        /// bucket it reaches. A level between two named ones maps to the lower of them, and
        /// anything below Info becomes Debug.
        /// </summary>
        private static ErrorLevel TranslateErrorLevel(Level level)
        {
            if (level >= log4net.Core.Level.Fatal)
            {
                return ErrorLevel.Fatal;
            }
            else if (level >= log4net.Core.Level.Error)
            {
                return ErrorLevel.Error;
            }
            else if (level >= log4net.Core.Level.Warn)
            {
                return ErrorLevel.Warn;
            }
            else if (level >= log4net.Core.Level.Info)
            {
                return ErrorLevel.Info;
            }
            else
            {
                return ErrorLevel.Debug;
            }
        }
    }
}
