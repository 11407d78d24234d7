/*
 * ConsoleException subtype that adds nothing beyond its message.
 */
namespace Garbedor.ServiceGuard.ConsoleCommands
{
	public class UserUnknownConsoleException : ConsoleException
	{
		public UserUnknownConsoleException(string message)
			: base(message)
		{
		}
	}
}
