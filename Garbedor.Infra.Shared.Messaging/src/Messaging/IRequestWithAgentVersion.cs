/*
 * Exposes read-only operating system, agent, product and numeric version values for a request.
 */
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
    public interface IRequestWithAgentVersion
    {
        string OperatingSystem { get; }
        ComposedVersion AgentVersion { get; }

        string ProductVersion { get; }

        int Version { get; }
    }
}
