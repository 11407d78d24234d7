/*
 * Handles "Pause", which is allowed only while the worker is running. Any other state throws a
 * ConsoleException with the friendly status. Otherwise it returns the result of
 * workerWrapper.Pause() as console output.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Agent.AgentService;
using Garbedor.Infra.Agent.Lib;
using ConsoleException = Garbedor.Infra.Agent.Lib.ConsoleException;

namespace Garbedor.Infra.Agent
{
    class CommandDefPause : CommandDef
    {
        internal override IEnumerable<string> Words
        {
            get
            {
                return new List<string>() { "Pause" };
            }
        }

        internal override ConsoleOutput Execute(string line, ref bool finished, WorkerWrapper workerWrapper)
        {
            // Pausing an already paused or stopped worker is rejected here instead of being passed
            // to the wrapper.
            if (workerWrapper.CurrentStatus != WorkerWrapper.WorkerStatus.running)
            {
                throw new ConsoleException(
                    String.Format(
                    "Cannot pause the Agent because it's current state is {0}",
                    workerWrapper.GetFriendlyStatus()));
            }
            return new ConsoleOutput(workerWrapper.Pause());
        }

        internal override string Description
        {
            get { return "Pauses the agent."; }
        }
    }
}
