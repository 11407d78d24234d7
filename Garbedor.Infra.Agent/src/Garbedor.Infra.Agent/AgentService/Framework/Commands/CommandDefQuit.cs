/*
 * Handles "Quit" or "Exit". It stops the worker unless it is already stopped, then sets finished
 * so the command loop ends. The loop then disposes the wrapper.
 */
using System.Collections.Generic;
using Garbedor.Infra.Agent.AgentService;

namespace Garbedor.Infra.Agent
{
    class CommandDefQuit : CommandDef
    {
        internal override IEnumerable<string> Words
        {
            get
            {
                return new List<string>() { "Quit", "Exit" };
            }
        }

        internal override ConsoleOutput Execute(string line, ref bool finished, WorkerWrapper workerWrapper)
        {
            if (workerWrapper.CurrentStatus != WorkerWrapper.WorkerStatus.stopped)
            {
                workerWrapper.Stop();
            }
            // Set even when the worker was already stopped. Quit never fails on state, and its
            // output is empty.
            finished = true;
            return new ConsoleOutput();
        }

        internal override string Description
        {
            get { return "Stops the agent and closes the console."; }
        }
    }
}
