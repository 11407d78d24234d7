/*
 * Handles "Stop", which is allowed only while the worker is running. Any other state, including
 * paused, throws a ConsoleException with the friendly status. Otherwise it returns
 * workerWrapper.Stop() as console output.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Agent.AgentService;
using ConsoleException = Garbedor.Infra.Agent.Lib.ConsoleException;

namespace Garbedor.Infra.Agent
{
    class CommandDefStop : CommandDef
    {
        internal override IEnumerable<string> Words
        {
            get
            {
                return new List<string>() { "Stop" };
            }
        }

        internal override ConsoleOutput Execute(string line, ref bool finished, WorkerWrapper workerWrapper)
        {
            // Quit, by contrast, stops from any state that is not stopped.
            if (workerWrapper.CurrentStatus != WorkerWrapper.WorkerStatus.running)
            {
                throw new
                    ConsoleException(
                    String.Format(
                    "Cannot stop the Agent because it's current state is {0}",
                    workerWrapper.GetFriendlyStatus()));
            }
            return new ConsoleOutput(workerWrapper.Stop());
        }

        internal override string Description
        {
            get { return "Stops the agent."; }
        }
    }
}
