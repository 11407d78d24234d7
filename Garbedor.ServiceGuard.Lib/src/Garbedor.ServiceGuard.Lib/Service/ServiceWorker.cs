/*
 * Hosted loop that calls ServiceControl.CheckService about once a second until the host stops,
 * logging any failure as critical without leaving the loop; StopAsync calls Exit on the control
 * before the base stop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garbedor.ServiceGuard.Lib.Service;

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

        _logger.LogTrace("We are going to start, we have " + _serviceControl.GetServiceType() + " service control");

        while (!stoppingToken.IsCancellationRequested && _serviceControl != null)
        {
            try
            {
                _serviceControl.CheckService();
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "An error occured during checking of the service");
            }

            // A fixed one-second interval between checks; cancellation ends the wait early.
            await Task.Delay(1000, stoppingToken);
        }
    }

    public override async Task StopAsync(CancellationToken stoppingToken)
    {
        // Exit runs before base.StopAsync cancels the loop.
        _serviceControl.Exit();
        _logger.LogInformation("Service is stopping.");
        await base.StopAsync(stoppingToken);
    }
}
