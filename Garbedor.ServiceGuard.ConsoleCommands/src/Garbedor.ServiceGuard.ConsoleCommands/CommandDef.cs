/*
 * Base for console commands; Parse compares Words case-insensitively with the line's first word.
 */
using System.Collections.Generic;

namespace Garbedor.ServiceGuard.ConsoleCommands
{
	public abstract class CommandDef
	{
		public abstract ConsoleOutput Execute(string line, ICommandHandler handler);
		public abstract IEnumerable<string> Words { get; }
		public abstract string Description { get; }
	}
}
