/*
 * Builds the console status report that the "Info" command prints. It shows the product version
 * and the registration state, which comes from freshly loaded agent credentials. It also shows the
 * collector URL and whether the handler says the agent is running. Each text line is preceded by a
 * coloured strip drawn by WriteFlag, and the report is framed by two dashed dividers. Everything
 * is collected in a ConsoleOutput that is returned, and the caller writes it out.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Agent.Collector;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.ServiceGuard.Lib.System;

namespace Garbedor.Infra.Agent.Control.ConsoleCommands
{
    public class CommandDefInfo : CommandDef
    {
        private readonly VersionInfo _version;
        private readonly CollectorSettings _collectorSettings;

        public CommandDefInfo(
            VersionInfo version,
            CollectorSettings settings)
        {
            _version = version;
            _collectorSettings = settings;
        }

        /// <summary>
        /// The words this command answers to; LocalCommandHandler parses "Info" on its first
        /// Execute call to print this report at startup.
        /// </summary>
        public override IEnumerable<string> Words => new List<string> {"Info", "ShowInfo", "info"};

        public override ConsoleOutput Execute(string line, ICommandHandler handler)
        {
            ConsoleOutput output = new ConsoleOutput();
            // The divider is one character narrower than the console buffer, so a 120-column
            // buffer gives 119 dashes.
            output.AddLine(new string('-', Console.BufferWidth - 1));

            WriteFlag(true, output);

            output.AddLine("Garbedor Infra Agent, version " + _version.GetProductVersion() + " ", true);

            // Credentials are loaded again on every run instead of being injected, so the report
            // reflects what is stored at the moment the command runs.
            var myAgentCredentials = new AgentCredentials();
            myAgentCredentials.Load();

            // A null or empty AgentName is reported as not registered.
            if (string.IsNullOrEmpty(myAgentCredentials.AgentName))
            {
                WriteFlag(false, output);
                output.AddLine("The agent has not been registered yet.");
            }
            else
            {
                WriteFlag(false, output);
                output.AddLine($"The agent is registered with ID '{myAgentCredentials.AgentName}'.");
            }

            WriteFlag(false, output);
            output.AddLine($"Collector Service: {_collectorSettings.CollectorUrl}");

            WriteFlag(false, output);
            // Asks the handler that invoked the command; for LocalCommandHandler this is true only
            // when both the collector and the task handler are running.
            output.AddLine(handler.IsRunning() ? "The agent is running" : "The agent is not running.");

            WriteFlag(true, output);
            output.AddLine("Type 'Help' to see a list of available commands");

            output.AddLine(new string('-', Console.BufferWidth - 1));
            return output;
        }

        public override string Description => "Shows information and current status of the agent.";

        /// <summary>
        /// Draws a strip of one pad space, seven coloured cells and another pad space, passing
        /// false as the last AddLine argument each time. Boundary rows use one seven-space cyan
        /// block, while other rows use seven one-space cells alternating cyan and white. Both are
        /// seven cells wide, so the text that follows starts in the same column (1 + 7 + 1 = 9) on
        /// every row.
        /// </summary>
        private static void WriteFlag(bool isBoundary, ConsoleOutput output)
        {
            output.AddLine(" ", false);

            if (isBoundary)
            {
                output.AddLine("       ", ConsoleColor.Cyan, ConsoleColor.Cyan, false);
            }
            else
            {
                output.AddLine(" ", ConsoleColor.Cyan, ConsoleColor.Cyan, false);
                output.AddLine(" ", ConsoleColor.White, ConsoleColor.White, false);
                output.AddLine(" ", ConsoleColor.Cyan, ConsoleColor.Cyan, false);
                output.AddLine(" ", ConsoleColor.White, ConsoleColor.White, false);
                output.AddLine(" ", ConsoleColor.Cyan, ConsoleColor.Cyan, false);
                output.AddLine(" ", ConsoleColor.White, ConsoleColor.White, false);
                output.AddLine(" ", ConsoleColor.Cyan, ConsoleColor.Cyan, false);
            }

            output.AddLine(" ", false);
        }
    }
}
