using Garbedor.ServiceGuard.ConsoleCommands;

namespace Garbedor.Infra.Agent.Control
{
    /// <summary>
    /// How the agent is controlled: typed commands in a terminal, or by itself as a service.
    /// </summary>
    public interface IControl : ICommandHandler
    {
    }
}
