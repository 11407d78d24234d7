using Microsoft.Extensions.Logging;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.Service;

namespace Garbedor.ServiceGuard;

/// <summary>
/// The guard's typed commands: 002's pipe, service, clear, help and quit.
/// </summary>
public class GuardCommandHandler : CommandHandler
{
    public GuardCommandHandler(IPipe pipe, IServiceControl service, ILogger<GuardCommandHandler> logger)
        : base(pipe, service, logger)
    {
    }

    /// <summary>
    /// The guard has nothing of its own to start or stop. Start and Stop do nothing, and IsRunning
    /// is always false.
    /// </summary>
    public override string Start() => string.Empty;

    public override string Stop() => string.Empty;

    public override bool IsRunning() => false;
}
