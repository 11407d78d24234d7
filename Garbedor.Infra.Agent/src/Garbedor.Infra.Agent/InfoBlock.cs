/*
 * Builds the banner shown by the Info command. It contains a dashed rule, the product version and
 * instance name, registration status, service URL and running state, each line preceded by a small
 * colored block, then a help hint and another rule. The agent credentials are loaded on each call
 * to report registration.
 */
using System;
using Garbedor.Infra.Agent.AgentService;

namespace Garbedor.Infra.Agent
{
    internal class InfoBlock
    {
        internal static ConsoleOutput CreateConsoleOutput(WorkerWrapper workerWrapper)
        {
            ConsoleOutput returnValue = new ConsoleOutput();
            // The rule is one character narrower than the console buffer so it does not wrap onto
            // an extra line.
            returnValue.AddLine(new string('-', Console.BufferWidth - 1));

            WriteFlag(true, returnValue);
            returnValue.AddLine(String.Format("Garbedor Infra Agent, version {0} ", VersionInfo.GetProductVersion()), false);
            // The instance name ends the version line, in white on red.
            returnValue.AddLine(AgentSettings.Default.Instance, ConsoleColor.White, ConsoleColor.Red, true);

            AgentServiceCredentials agentCreds = AgentServiceCredentials.Load();
            
            if (string.IsNullOrEmpty(agentCreds.AgentName))
            {
                WriteFlag(false, returnValue);
                returnValue.AddLine("The agent has not been registered yet.");
            }
            else
            {
                WriteFlag(false, returnValue);
                returnValue.AddLine(String.Format("The agent is registered with ID '{0}'.", agentCreds.AgentName));
            }

            WriteFlag(false, returnValue);
            returnValue.AddLine(String.Format("Collector Service: {0}", AgentSettings.Default.AgentServiceUrl));

            WriteFlag(false, returnValue);
            
            // An unknown status throws instead of printing anything.
            switch (workerWrapper.CurrentStatus)
            {
                case WorkerWrapper.WorkerStatus.stopped:
                    returnValue.AddLine("The agent is not running.");
                    break;
                case WorkerWrapper.WorkerStatus.running:
                    returnValue.AddLine("The agent is running");
                    break;
                case WorkerWrapper.WorkerStatus.paused:
                    returnValue.AddLine("The agent is paused.");
                    break;
                default:
                    throw new InvalidOperationException(String.Format("Unknown Status {0}.", workerWrapper.CurrentStatus));
            }

            WriteFlag(true, returnValue);
            returnValue.AddLine("Type 'Help' to see a list of available commands");

            returnValue.AddLine(new string('-', Console.BufferWidth - 1));

            return returnValue;
        }

        /// <summary>
        /// Prefixes a line with a space, a seven-cell colored block and a space, none ending the
        /// line. A boundary block is solid cyan; other blocks alternate cyan and white cells, four
        /// cyan and three white.
        /// </summary>
        private static void WriteFlag(bool isBoundary, ConsoleOutput output)
        {
            output.AddLine(" ", false);
            if (isBoundary)
                output.AddLine("       ", ConsoleColor.Cyan, ConsoleColor.Cyan, false);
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
