/*
 * Pairs a raw input line with the CommandDef that Parse chose, and passes both, plus the handler,
 * to that definition when executed.
 */
namespace Garbedor.ServiceGuard.ConsoleCommands
{
	public class Command
	{
		private readonly string line;
		private readonly CommandDef commandDef;

		public Command(string line, CommandDef commandDef)
		{
			this.line = line;
			this.commandDef = commandDef;
		}

		public ConsoleOutput Execute(ICommandHandler handler)
		{
			return commandDef.Execute(line, handler);
		}
	}
}
