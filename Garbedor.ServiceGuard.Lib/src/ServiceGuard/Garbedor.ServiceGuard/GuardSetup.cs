/*
 * Registers the settings sections, singletons and hosted workers. The platform test is a
 * parameter, so which service control is chosen can be set without asking the runtime.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.Service;
using Garbedor.ServiceGuard.Lib.StateManagement;
using Garbedor.ServiceGuard.Lib.Update;

namespace Garbedor.ServiceGuard;

/// <summary>
/// Joins the guard's parts: the pipe's server end, the control of the agent's service, the state manager in the
/// guard role (StateSettings.IsAgent false) with the updater, and typed commands in a terminal.
/// </summary>
public static class GuardSetup
{
    public static void AddServices(IServiceCollection services, IConfiguration configuration, Func<OSPlatform, bool> isOSPlatform)
    {
        services.Configure<PipeSettings>(configuration.GetSection("Pipe"));
        services.Configure<ServiceControlSettings>(configuration.GetSection("ServiceControl"));
        services.Configure<StateSettings>(configuration.GetSection("State"));

        services.AddSingleton<PipeServer>();
        // Both interfaces forward to the one registered PipeServer. Registering them with
        // PipeServer as the implementation type would create separate servers.
        services.AddSingleton<IPipeControl>(sp => sp.GetRequiredService<PipeServer>());
        services.AddSingleton<IPipe>(sp => sp.GetRequiredService<PipeServer>());
        services.AddSingleton<IUpdateDownloaderUtilities, UpdateDownloaderUtilities>();
        services.AddSingleton<IUpdateDownloader, UpdateDownloader>();
        services.AddSingleton<IUpdateFiles, UpdateFiles>();
        services.AddSingleton<StateManager>();

        // Windows is tested first, then Linux, and any other platform gets ServiceControlEmpty.
        // ActivatorUtilities fills each constructor from the container.
        services.AddSingleton<ServiceControl>(sp =>
            isOSPlatform(OSPlatform.Windows) ? ActivatorUtilities.CreateInstance<ServiceControlWindows>(sp)
            : isOSPlatform(OSPlatform.Linux) ? ActivatorUtilities.CreateInstance<ServiceControlLinux>(sp)
            : ActivatorUtilities.CreateInstance<ServiceControlEmpty>(sp));
        services.AddSingleton<IServiceControl>(sp => sp.GetRequiredService<ServiceControl>());

        // The host starts hosted services in registration order, so ServiceWorker starts before
        // StateWorker.
        services.AddHostedService<ServiceWorker>();
        services.AddHostedService<StateWorker>();
        // Read once, at registration. With redirected input, for example piped or from a file,
        // neither the command handler nor ControlWorker is registered.
        if (!Console.IsInputRedirected)
        {
            services.AddSingleton<ICommandHandler, GuardCommandHandler>();
            services.AddHostedService<ControlWorker>();
        }
    }
}
