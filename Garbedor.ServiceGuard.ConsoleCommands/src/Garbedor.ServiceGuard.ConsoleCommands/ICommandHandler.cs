/*
 * Lets command definitions reach their handler to list commands, stop through the stored action,
 * and query the service.
 */
using System;
using System.Collections.Generic;
using Garbedor.ServiceGuard.ConsoleCommands;

namespace Garbedor.ServiceGuard.ConsoleCommands
{
	public interface ICommandHandler
	{
		string Start();
		string Stop();
		bool IsRunning();
        void Execute();
		void StopService();
		IEnumerable<CommandDef> GetCommandDefs();
		void SetStopAction(Action action);
	}
}
