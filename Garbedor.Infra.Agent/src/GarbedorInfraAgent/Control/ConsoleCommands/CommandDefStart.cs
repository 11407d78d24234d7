/*
 * Console command "Start": it refuses while the handler reports running, and otherwise returns the
 * handler's Start result as output.
 */
using Garbedor.ServiceGuard.ConsoleCommands;

namespace Garbedor.Infra.Agent.Control.ConsoleCommands;

class CommandDefStart : CommandDef
{
    public override IEnumerable<string> Words
    {
        get
        {
            return new List<string> { "Start" };
        }
    }

    public override string Description => "Starts the agent.";

    public override ConsoleOutput Execute(string line, ICommandHandler handler)
    {
        if (handler.IsRunning())
        {
            throw new ConsoleException("Cannot start the agent because it is already running");
        }
        return new ConsoleOutput(handler.Start());
    }
}
