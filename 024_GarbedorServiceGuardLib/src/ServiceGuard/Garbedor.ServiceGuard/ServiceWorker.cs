using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Garbedor.ServiceGuard.Lib.Service;

namespace Garbedor.ServiceGuard;

/// <summary>
/// Checks the agent's service every second: starts it when asked or after it stopped, stops it when asked.
/// </summary>
public class ServiceWorker : BackgroundService
{
    private readonly ILogger<ServiceWorker> _logger;
    private readonly ServiceControl _serviceControl;

    public ServiceWorker(ILogger<ServiceWorker> logger, ServiceControl serviceControl)
    {
        _logger = logger;
        _serviceControl = serviceControl;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _serviceControl.CheckService();
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "An error occured during checking of the service");
            }

            await Task.Delay(1000, stoppingToken);
        }
    }
}
