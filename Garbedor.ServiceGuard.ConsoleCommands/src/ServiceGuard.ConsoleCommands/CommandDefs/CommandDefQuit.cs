/*
 * Handles "Quit" or "Exit" by calling handler.StopService; if no stop action was set, nothing
 * happens.
 */
using System.Collections.Generic;

namespace Garbedor.ServiceGuard.ConsoleCommands.CommandDefs
{
	public class CommandDefQuit : CommandDef
	{
		public override IEnumerable<string> Words => new List<string> {"Quit", "Exit"};

		public override ConsoleOutput Execute(string line, ICommandHandler handler)
		{
			handler.StopService();

			return new ConsoleOutput();
		}

		public override string Description => "Stops the service and closes the console.";
	}
}
