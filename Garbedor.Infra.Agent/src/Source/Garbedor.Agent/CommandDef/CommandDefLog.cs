/*
 * Implements the "SetLog"/"Log" console command. It takes exactly one argument, maps it
 * case-insensitively to a log4net level and sets the console log threshold through
 * LogManager.SetConsoleThreshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Agent.Log;
using Garbedor.Infra.Shared.Extensions;
using log4net.Core;

namespace Garbedor.Infra.Agent
{
    internal class CommandDefLog : CommandDef
    {
        internal override ConsoleOutput Execute(string line, ref bool finished, WorkerWrapper workerWrapper)
        {
            // words[0] is the command word itself, so one parameter means two words. For example,
            // "SetLog debug" gives 2, while "SetLog" alone gives 1 and reports that 0 parameters
            // were supplied.
            List<string> words = line.ParseArguments().ToList();
            if (words.Count() != 2)
            {
                throw new ConsoleException(string.Format("The 'SetLog' command requires 1 param, but you supplied {0}.", words.Count() - 1));
            }

            Level logLevel = ParseLevel(words[1]);
            LogManager.SetConsoleThreshold(logLevel);

            return new ConsoleOutput(string.Format("Log level for the console is set to '{0}'.", logLevel));
        }
        internal static Level ParseLevel(string levelText)
        {
            // Lowering the text first makes "DEBUG", "Debug" and "debug" all match. Any other text
            // throws a ConsoleException that lists the seven accepted names.
            switch (levelText.ToLowerInvariant())
            {
                case "off":
                    return log4net.Core.Level.Off;
                case "fatal":
                    return log4net.Core.Level.Fatal;
                case "error":
                    return log4net.Core.Level.Error;
                case "warn":
                    return log4net.Core.Level.Warn;
                case "info":
                    return log4net.Core.Level.Info;
                case "debug":
                    return log4net.Core.Level.Debug;
                case "all":
                    return log4net.Core.Level.All;
                default:
                    throw new ConsoleException(string.Format("Log level '{0}' is unknown. Please use one of these: {1}", levelText, "Off | Fatal | Error | Warn | Info | Debug | All"));
            }
        }

        /// <summary>
        /// Either word invokes this command.
        /// </summary>
        internal override IEnumerable<string> Words
        {
            get
            {
                return new List<string>() { "SetLog", "Log" };
            }
        }

        internal override string Description
        {
            get
            {
                return "Sets the console log level to the specified level (Off | Fatal | Error | Warn | Info | Debug | All)";
            }
        }
    }
}
