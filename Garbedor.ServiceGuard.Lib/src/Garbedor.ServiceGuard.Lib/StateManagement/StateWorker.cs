/*
 * Hosted loop that starts the pipe and then, once a second, sends an alive message and runs one
 * state-manager step. It stops the pipe only after the loop has ended.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.PipeMessage;

namespace Garbedor.ServiceGuard.Lib.StateManagement;

/// <summary>
/// Starts the pipe, tells the other end (guard or agent) that this one is alive and runs the state manager.
/// </summary>
public class StateWorker : BackgroundService
{
    private readonly ILogger<StateWorker> _logger;
    private readonly StateManager _state;
    private readonly IPipeControl _pipe;
    private readonly IHostApplicationLifetime _lifetime;

    public StateWorker(StateManager state, IPipeControl pipe, IHostApplicationLifetime lifetime, ILogger<StateWorker> logger)
    {
        _logger = logger;
        _state = state;
        _pipe = pipe;
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Gives the state manager the host's StopApplication, so it can end the whole process.
        _state.RegisterStopAction(_lifetime.StopApplication);
        _pipe.Start();
        var messageHandler = new PipeMessageHandler();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The alive message is sent first in each round. If sending throws, that round's
                // state step is skipped and the error is logged.
                _pipe.SendMessage(messageHandler.CreateAliveMessageString());
                _state.ExecuteSync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred in the state management");
            }

            await Task.Delay(1000, stoppingToken);
        }
    }

    public override async Task StopAsync(CancellationToken stoppingToken)
    {
        // The base call cancels the token and waits for ExecuteAsync, so the pipe is stopped after
        // the loop's last message.
        await base.StopAsync(stoppingToken);
        _pipe.Stop();
    }
}
