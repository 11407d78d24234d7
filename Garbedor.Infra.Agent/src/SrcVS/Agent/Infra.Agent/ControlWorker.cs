/*
 * Hosted service that gives the control a way to stop the host. It then polls the control's
 * Execute on a thread-pool thread every 10 ms, and stops the control during host shutdown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Garbedor.Infra.Agent.Control;

namespace Garbedor.Infra.Agent;

/// <summary>
/// Runs the agent's control: typed commands in a terminal, or the service's own start.
/// </summary>
public class ControlWorker : BackgroundService
{
    private readonly ILogger<ControlWorker> _logger;
    private readonly IControl _control;
    private readonly IHostApplicationLifetime _lifetime;

    public ControlWorker(IControl control, IHostApplicationLifetime lifetime, ILogger<ControlWorker> logger)
    {
        _logger = logger;
        _control = control;
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _control.SetStopAction(_lifetime.StopApplication);
        // Execute is synchronous, so the polling loop runs on its own pool thread instead of the
        // host's startup path.
        var loop = Task.Run(() =>
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                _control.Execute();
                Thread.Sleep(10);
            }
        }, stoppingToken);

        // Completes when either the loop ends or the token is cancelled. The loop itself notices
        // cancellation only at its next check.
        await Task.WhenAny(loop, Task.Delay(Timeout.Infinite, stoppingToken));
    }

    public override async Task StopAsync(CancellationToken stoppingToken)
    {
        // Stop is called only while the control reports running. The base class then cancels the
        // token and waits for ExecuteAsync.
        if (_control.IsRunning())
        {
            _control.Stop();
        }
        await base.StopAsync(stoppingToken);
    }
}
