/*
 * Implements "Help", which lists every definition from handler.GetCommandDefs in list order, for
 * example "\t - Clear, Cls: Clears the console".
 */
using System.Collections.Generic;
using System.Linq;
using Garbedor.ServiceGuard.ConsoleCommands;

namespace Garbedor.ServiceGuard.ConsoleCommands.CommandDefs
{
	// ReSharper disable once InconsistentNaming
	internal class CommandDefHelp : CommandDef
	{
		public override IEnumerable<string> Words => new List<string> { "Help" };

		public override ConsoleOutput Execute(string line, ICommandHandler handler)
		{
			ConsoleOutput result = new ConsoleOutput();

			result.AddLine("All available commands:");
			foreach (CommandDef commandDef in handler.GetCommandDefs())
			{
				// Written without a newline so the description follows on the same line.
				result.AddLine("\t - " + string.Join(", ", commandDef.Words) + ": ", false);
				result.AddLine(commandDef.Description);
			}

			return result;
		}

		public override string Description => "Shows information about all available commands.";
	}
}
