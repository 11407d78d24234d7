/*
 * Exception types raised when the agent service reports an error; the subclasses' internal
 * constructors let only this assembly create them, while callers can catch each case.
 */
using System;

namespace Garbedor.Infra.Agent.Lib
{
	public class ConsoleException : ApplicationException
	{
		public ConsoleException(string message)
			: base(message)
		{
		}
	}

	public class UserUnknownConsoleException : ConsoleException
	{
		internal UserUnknownConsoleException(string message)
			: base(message)
		{
		}
	}

	class InvalidAgentVersionConsoleException : ConsoleException
	{
		internal InvalidAgentVersionConsoleException(string message)
			: base(message)
		{
		}
	}
}
