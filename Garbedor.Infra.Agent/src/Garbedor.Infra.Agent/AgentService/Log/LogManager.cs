/*
 * Lazily created singleton that configures log4net with four appenders: an in-memory queue, the
 * Windows Application event log, the console and a file. Initialize must run exactly once before
 * any threshold setter. A second call, or a setter called before it, throws
 * InvalidOperationException. The queue and event log start at Error and the console at Off, while
 * the file threshold and path come from agent settings. Static methods forward to the single
 * instance, and the queue is drained through GetSerializedMessagePartsFromLog.
 */
using System;
using System.Collections.Generic;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.Infra.Shared.Utility;


namespace Garbedor.Infra.Agent.Log
{
    /// <summary>
    /// Holds and modifies the settings of the logger. 
    /// </summary>
    internal class LogManager
    {
        // This Agent uses log4net for logging.

        private QueueAppender _queueAppender;
        private EventLogAppender _eventLogAppender;
        private ConsoleAppender _consoleAppender;
        private FileAppender _fileAppender;
        /// <summary>
        /// Guarded by DemandInitialized. It is true only after InitializeInstance has built all the
        /// appenders.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Created on first use by GetInstance.
        /// </summary>
        private static LogManager logManager;

        private void InitializeInstance()
        {
            // Throws if already initialized, so the appenders are never built or attached twice.
            DemandInitialized(false);
            _queueAppender = new QueueAppender
            {
                Layout = new PatternLayout("%level - %message"),
            };

            _eventLogAppender = new EventLogAppender
            {
                ApplicationName = "Garbedor Infra Agent",
                Layout = new PatternLayout()
                {
                    ConversionPattern = "%utcdate %newline %type %newline %method %newline %message %newline %exception"
                },
                LogName = "Application",
                Name = "EventLogAppender"
            };

            _consoleAppender = new ConsoleAppender
            {
                Layout = new PatternLayout("%utcdate - %level - %message %newline"),
            };

            // The threshold text from settings is parsed into a log4net Level by
            // CommandDefLog.ParseLevel.
            _fileAppender = new FileAppender
            {
                Threshold = CommandDefLog.ParseLevel(AgentService.AgentSettings.Default.FileLogThreshold),
                File = AgentService.AgentSettings.Default.FileLogFileName,
                Layout = new PatternLayout("%utcdate\t%level\t%message%newline"),
            };
            // The file appender is activated directly because its threshold is set in the
            // initializer. The other appenders are activated through SetAppenderThresholdInstance.
            _fileAppender.ActivateOptions();

            // Must be set before the threshold calls below, because those demand an initialized
            // state and would throw otherwise.
            _isInitialized = true;

            SetQueueThresholdInstance(Level.Error);
            SetEventLogThresholdInstance(Level.Error);
            SetConsoleThresholdInstance(Level.Off);

            // Each call attaches one appender to the root of the default log4net repository, so
            // all four receive events, each filtered by its own threshold.
            BasicConfigurator.Configure(_queueAppender);
            BasicConfigurator.Configure(_eventLogAppender);
            BasicConfigurator.Configure(_consoleAppender);
            BasicConfigurator.Configure(_fileAppender);
        }
        
        private void SetConsoleThresholdInstance(Level level)
        {
            SetAppenderThresholdInstance(_consoleAppender, level);
        }
        

        private void SetQueueThresholdInstance(Level level)
        {
            SetAppenderThresholdInstance(_queueAppender, level);
        }

        private void SetEventLogThresholdInstance(Level level)
        {
            SetAppenderThresholdInstance(_eventLogAppender, level);
        }

        /// <summary>
        /// Despite its name, this sets the console appender's threshold. It is what
        /// SetConsoleThreshold calls.
        /// </summary>
        private void SetEventLogConsoleInstance(Level level)
        {
            SetAppenderThresholdInstance(_consoleAppender, level);
        }

        private void SetAppenderThresholdInstance(AppenderSkeleton appenderSkeleton, Level level)
        {
            DemandInitialized(true);
            appenderSkeleton.Threshold = level;
            // Re-activates the appender so the new threshold takes effect.
            appenderSkeleton.ActivateOptions();
        }

        private IEnumerable<SerializedMessagePart> GetSerializedMessagePartsFromLogInstance()
        {
            return this._queueAppender.GetEntries();
        }

        #region Static methods

        /// <summary>
        /// Pass true to require an initialized state and false to require the opposite. For
        /// example, calling Initialize twice fails with "The LogManager is initialized."
        /// </summary>
        private void DemandInitialized(Boolean demanded)
        {
            if (_isInitialized != demanded)
            {
                throw new InvalidOperationException(
                    String.Format(
                        "The LogManager is {0}initialized.",
                        (_isInitialized ? String.Empty : "not ")));
            }
        }

        /// <summary>
        /// Creates the instance on first call without any locking.
        /// </summary>
        private static LogManager GetInstance()
        {
            if (logManager == null)
            {
                logManager = new LogManager();
            }
            return logManager;
        }

        internal static void Initialize()
        {
            GetInstance().InitializeInstance();
        }

        internal static void SetQueueThreshold(Level level)
        {
            LogManager.GetInstance().SetQueueThresholdInstance(level);
        }

        internal static void SetEventLogThreshold(Level level)
        {
            LogManager.GetInstance().SetEventLogThresholdInstance(level);
        }

        internal static void SetConsoleThreshold(Level level)
        {
            LogManager.GetInstance().SetEventLogConsoleInstance(level);
        }

        /// <summary>
        /// Returns the queued entries and empties the queue, so each entry is handed out once.
        /// </summary>
        internal static IEnumerable<SerializedMessagePart> GetSerializedMessagePartsFromLog()
        {
            return LogManager.GetInstance().GetSerializedMessagePartsFromLogInstance();
        }

        #endregion
    }
}
