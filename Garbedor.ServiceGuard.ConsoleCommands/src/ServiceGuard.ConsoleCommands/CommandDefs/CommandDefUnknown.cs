/*
 * Fallback from Parse: executing it always throws ConsoleException quoting the line. Its empty
 * Words list means no input can select it directly.
 */
using System.Collections.Generic;

namespace Garbedor.ServiceGuard.ConsoleCommands.CommandDefs
{
	public class CommandDefUnknown : CommandDef
	{
		public override IEnumerable<string> Words => new List<string>();

		public override ConsoleOutput Execute(string line, ICommandHandler handler)
		{
			throw new ConsoleException("'" + line + "' is not recognized as a command. See 'Help' for more information");
		}

		public override string Description => string.Empty;
	}
}
