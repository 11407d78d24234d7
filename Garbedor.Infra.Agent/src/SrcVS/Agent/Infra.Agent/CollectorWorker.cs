/*
 * Hosted loop that initializes the collector handler once and then runs one collector step about
 * every 100 ms until the host stops.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Garbedor.Infra.Agent.Collector;

namespace Garbedor.Infra.Agent;

/// <summary>
/// Drives the communication with the collector.
/// </summary>
public class CollectorWorker : BackgroundService
{
    private readonly ILogger<CollectorWorker> _logger;
    private readonly ICollectorHandler _collector;

    public CollectorWorker(ICollectorHandler collector, ILogger<CollectorWorker> logger)
    {
        _logger = logger;
        _collector = collector;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _collector.Initialize();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Exceptions are logged and the loop carries on, so a single failed exchange does
                // not end the worker.
                await _collector.ExecuteSync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred in the collector communication");
            }

            // Cancelling the token ends this delay with TaskCanceledException, which ends
            // ExecuteAsync.
            await Task.Delay(100, stoppingToken);
        }
    }
}
