// ReSharper disable once CheckNamespace
namespace Garbedor.ServiceGuard.ConsoleCommands
{
	/// <summary>
	/// Subtype of ConsoleException that adds nothing beyond the message passed to its base.
	/// </summary>
	public class InvalidAgentVersionConsoleException : ConsoleException
	{
		public InvalidAgentVersionConsoleException(string message)
			: base(message)
		{
		}
	}
}
