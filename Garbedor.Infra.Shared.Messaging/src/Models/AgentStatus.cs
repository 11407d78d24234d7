/*
 * Lists the agent states paused and stopped, with lowercase member names.
 */
namespace Garbedor.Infra.Shared.Messaging
{
    public enum AgentStatus
    {
        paused,
        stopped,
    }

}
