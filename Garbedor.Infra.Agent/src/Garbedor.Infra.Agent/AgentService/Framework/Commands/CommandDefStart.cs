/*
 * Handles "Start", which is allowed only from the stopped state. Any other state throws a
 * ConsoleException naming the friendly status. Otherwise it returns workerWrapper.Start() wrapped
 * in console output.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Agent.AgentService;
using ConsoleException = Garbedor.Infra.Agent.Lib.ConsoleException;

namespace Garbedor.Infra.Agent
{
    class CommandDefStart : CommandDef
    {
        internal override IEnumerable<string> Words
        {
            get
            {
                return new List<string>() { "Start" };
            }
        }

        internal override ConsoleOutput Execute(string line, ref bool finished, WorkerWrapper workerWrapper)
        {
            // Because stopped is required, starting a paused worker is refused, and Continue has
            // to be used instead.
            if (workerWrapper.CurrentStatus != WorkerWrapper.WorkerStatus.stopped)
            {
                throw new
                    ConsoleException(
                    String.Format(
                    "Cannot start the Agent because it's current state is {0}",
                    workerWrapper.GetFriendlyStatus()));
            }
            return new ConsoleOutput(workerWrapper.Start());
        }

        internal override string Description
        {
            get { return "Starts the agent."; }
        }
    }
}
