using System;

namespace Garbedor.ServiceGuard.ConsoleCommands
{
	/// <summary>
	/// Console exception is a custom exception which contains additional information about commands which will write exception information to the console
	/// Use this custom exception type to write extra information about possible error causes
	/// </summary>
	public class ConsoleException : ApplicationException
	{
		/// <summary>
		/// Execute shows the message to the user as "Error: " followed by this text.
		/// </summary>
		public ConsoleException(string message)
			: base(message)
		{
		}
	}
}
