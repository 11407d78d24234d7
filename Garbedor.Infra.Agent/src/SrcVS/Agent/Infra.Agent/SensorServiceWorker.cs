/*
 * Hosted loop that runs one synchronous TaskHandler pass per cycle, logs any error without leaving
 * the loop, and then waits the configured cycle time.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Garbedor.Infra.Agent.Lib.TaskManagement;

namespace Garbedor.Infra.Agent;

public class SensorServiceWorker : BackgroundService
{
    private readonly ILogger<SensorServiceWorker> _logger;
    private readonly TaskHandler _task;

    public SensorServiceWorker(TaskHandler task, ILogger<SensorServiceWorker> logger)
    {
        _logger = logger;
        _task = task;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _task.ExecuteSync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred in executing sensor tasks");
            }

            // The settings are read on every cycle, so a changed SchedulingCycleTime applies from
            // the next wait; the time between passes is the pass duration plus this delay.
            await Task.Delay(_task.GetSettings().SchedulingCycleTime, stoppingToken);
        }
    }

    public override async Task StopAsync(CancellationToken stoppingToken)
    {

        _logger.LogInformation("Sensors are stopping.");
        // The base implementation cancels the token, which ends the wait in ExecuteAsync.
        await base.StopAsync(stoppingToken);
    }
}
