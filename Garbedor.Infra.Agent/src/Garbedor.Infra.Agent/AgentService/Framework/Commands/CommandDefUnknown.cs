/*
 * Fallback definition that Parse uses when no keyword matches. It has no words and an empty
 * description. Executing it always throws a ConsoleException quoting the whole entered line.
 */
using System;
using System.Collections.Generic;
using ConsoleException = Garbedor.Infra.Agent.Lib.ConsoleException;

namespace Garbedor.Infra.Agent
{
    class CommandDefUnknown : CommandDef
    {
        internal override IEnumerable<string> Words
        {
            get
            {
                return new List<string>();
            }
        }

        internal override ConsoleOutput Execute(string line, ref bool finished, WorkerWrapper workerWrapper)
        {
            // The whole line is quoted, not just its first word.
            throw new ConsoleException(String.Format("'{0}' is not recognized as a command.", line));
        }

        internal override string Description
        {
            get { return String.Empty; }
        }
    }
}
