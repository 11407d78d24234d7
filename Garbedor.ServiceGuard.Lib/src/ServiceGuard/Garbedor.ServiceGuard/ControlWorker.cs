/*
 * Runs the terminal command loop on a thread-pool task and gives the handler the host's
 * StopApplication as its stop action.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Garbedor.ServiceGuard.ConsoleCommands;

namespace Garbedor.ServiceGuard;

/// <summary>
/// Runs the guard's typed commands in a terminal.
/// </summary>
public class ControlWorker : BackgroundService
{
    private readonly ICommandHandler _commands;
    private readonly IHostApplicationLifetime _lifetime;

    public ControlWorker(ICommandHandler commands, IHostApplicationLifetime lifetime)
    {
        _commands = commands;
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _commands.SetStopAction(_lifetime.StopApplication);
        var loop = Task.Run(() =>
        {
            // The token is checked only between Execute calls, so a call in progress is not
            // interrupted.
            while (!stoppingToken.IsCancellationRequested)
            {
                _commands.Execute();
            }
        }, stoppingToken);

        // WhenAny lets ExecuteAsync end at stop without waiting for the loop to finish.
        await Task.WhenAny(loop, Task.Delay(Timeout.Infinite, stoppingToken));
    }
}
