/*
 * Two console commands. One clears the console and returns empty output; the other returns the
 * agent information block built by InfoBlock. Each lists the words that invoke it and a
 * description.
 */
using System;
using System.Collections.Generic;

namespace Garbedor.Infra.Agent
{
    internal class CommandDefClear : CommandDef
    {
        internal override ConsoleOutput Execute(string line, ref bool finished, WorkerWrapper workerWrapper)
        {
            Console.Clear();
            // An empty ConsoleOutput writes nothing.
            return new ConsoleOutput();
        }

        internal override IEnumerable<string> Words
        {
            get { return new List<string> { "Clear", "Cls" }; }
        }

        internal override string Description
        {
            get { return "Clears the console"; }
        }
    }

    internal class CommandDefInfo : CommandDef
    {
        internal override ConsoleOutput Execute(string line, ref bool finished, WorkerWrapper workerWrapper)
        {
            return InfoBlock.CreateConsoleOutput(workerWrapper);
        }

        internal override IEnumerable<string> Words
        {
            get { return new List<string> { "Info", "ShowInfo" }; }
        }

        internal override string Description
        {
            get { return "Shows information and current status of the agent."; }
        }
    }
}
