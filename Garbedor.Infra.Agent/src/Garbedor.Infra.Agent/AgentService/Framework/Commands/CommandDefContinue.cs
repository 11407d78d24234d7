/*
 * Handles "Continue" or "Cont": it resumes the worker, but only from the paused state. In any
 * other state it throws a ConsoleException naming the current status. Otherwise it wraps the
 * result of workerWrapper.Continue() in the console output.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Agent.AgentService;
using ConsoleException = Garbedor.Infra.Agent.Lib.ConsoleException;

namespace Garbedor.Infra.Agent
{
    class CommandDefContinue : CommandDef
    {
        internal override IEnumerable<string> Words
        {
            get
            {
                return new List<string>() { "Continue", "Cont" };
            }
        }

        internal override ConsoleOutput Execute(string line, ref bool finished, WorkerWrapper workerWrapper)
        {
            // Only paused is accepted. The exception's message alone is printed, because
            // ExceptionHandler returns just the message for ConsoleException.
            if (workerWrapper.CurrentStatus != WorkerWrapper.WorkerStatus.paused)
            {
                throw new ConsoleException(
                    String.Format(
                    "Cannot continue the Agent because it's current state is {0}.",
                    workerWrapper.GetFriendlyStatus()));
            }
            return new ConsoleOutput(workerWrapper.Continue());
        }

        internal override string Description
        {
            get { return "Continues the agent when it is paused."; }
        }
    }
}
