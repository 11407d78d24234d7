/*
 * Handles "Clear" or "Cls": clears the screen and returns empty output, so nothing more is printed
 * afterwards.
 */
using System;
using System.Collections.Generic;

namespace Garbedor.ServiceGuard.ConsoleCommands.CommandDefs
{
	internal class CommandDefClear : CommandDef
	{
		public override IEnumerable<string> Words => new List<string> { "Clear", "Cls" };

		public override ConsoleOutput Execute(string line, ICommandHandler handler)
		{
			// Clear console
			Console.Clear();

			return new ConsoleOutput();
		}

		public override string Description => "Clears the console";
	}
}
