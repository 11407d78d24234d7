/*
 * Console command "Stop": it refuses when the handler is not running, and otherwise returns the
 * handler's Stop result as output.
 */
using Garbedor.ServiceGuard.ConsoleCommands;

namespace Garbedor.Infra.Agent.Control.ConsoleCommands;

public class CommandDefStop : CommandDef
{
    public override IEnumerable<string> Words => new List<string> { "Stop" };

    public override ConsoleOutput Execute(string line, ICommandHandler handler)
    {
        if (!handler.IsRunning())
        {
            throw new ConsoleException("Cannot stop the agent because it is not running");
        }
        return new ConsoleOutput(handler.Stop());
    }

    public override string Description => "Stops the agent.";
}
