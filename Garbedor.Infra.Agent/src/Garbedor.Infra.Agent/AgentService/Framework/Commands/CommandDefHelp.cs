/*
 * Handles "Help" by building one output block. It lists every definition in AvailableCommandDefs,
 * including itself, with its words, its description and a blank line after each.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garbedor.Infra.Agent
{
    class CommandDefHelp : CommandDef
    {
        internal override IEnumerable<string> Words
        {
            get
            {
                return new List<string>() { "Help" };
            }
        }

        internal override ConsoleOutput Execute(string line, ref bool finished, WorkerWrapper workerWrapper)
        {
            var output = new ConsoleOutput();

            output.AddLine("All available commands:");
            output.AddLine("");
            foreach (var def in CommandDef.AvailableCommandDefs)
            {
                // Writes the keywords without a line break, so the gray description follows on the
                // same line, e.g. "Continue, Cont: Continues the agent when it is paused."
                output.AddLine(String.Join(", ", def.Words) + ": ", lineBreak: false);
                output.AddLine(def.Description, ConsoleColor.Gray, ConsoleColor.Black);
                output.AddLine("");
            }

            return output;
        }

        internal override string Description
        {
            get { return "Shows information about all available commands."; }
        }
    }
}
