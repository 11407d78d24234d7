/*
 * Registers the agent's logging, bound settings, services and hosted workers with the .NET generic
 * host. Most services are singletons, and several can be resolved both by class and by interface
 * while sharing one instance. The control and service-control implementations are chosen when they
 * are first resolved, based on whether console input is redirected and on the platform check
 * passed in. The hosted workers registered last run the service, state, collector, sensor and
 * control loops on these shared singletons.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Garbedor.Infra.Agent.Collector;
using Garbedor.Infra.Agent.Control;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Agent.Lib.TaskManagement;
using Garbedor.Infra.Agent.Logging;
using Garbedor.Infra.Agent.Queue;
using Garbedor.Infra.Agent.Sensor;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.Service;
using Garbedor.ServiceGuard.Lib.StateManagement;
using Garbedor.ServiceGuard.Lib.System;
using Garbedor.ServiceGuard.Lib.Update;

namespace Garbedor.Infra.Agent;

/// <summary>
/// Joins the agent's parts: settings, services and the workers that drive them.
/// </summary>
public static class AgentSetup
{
    /// <summary>
    /// Adds the collector logger, configured from the CollectorLogger section.
    /// </summary>
    public static void AddLogging(ILoggingBuilder logging, IConfiguration configuration, string[] args)
    {
        logging.AddCollectorLogger(config => configuration.GetSection("CollectorLogger").Bind(config));
    }

    public static void AddServices(IServiceCollection services, IConfiguration configuration, string[] args, Func<OSPlatform, bool> isOSPlatform)
    {
        // Each settings class binds to its own configuration section and is read through IOptions.
        services.Configure<CollectorSettings>(configuration.GetSection("Collector"));
        services.Configure<TaskSettings>(configuration.GetSection("Task"));
        services.Configure<PipeSettings>(configuration.GetSection("Pipe"));
        services.Configure<ServiceControlSettings>(configuration.GetSection("ServiceControl"));
        services.Configure<StateSettings>(configuration.GetSection("State"));
        // PostConfigure runs after binding, so IsAgent is true whatever the State section holds.
        services.PostConfigure<StateSettings>(settings => settings.IsAgent = true);

        // Goes through the helper below, so the interface and the class resolve to one instance.
        AddSingleton<ITaskHandler, TaskHandler>(services);
        AddSingleton<IMessageQueue, MessagePartQueue>(services);
        AddSingleton<ISensorWorkers, SensorWorkers>(services);
        AddSingleton<ICollectorHandler, CollectorHandler>(services);
        AddSingleton<IPipeControl, PipeClient>(services);
        // IPipe resolves to the same PipeClient singleton that serves IPipeControl, so both
        // interfaces reach one client.
        services.AddSingleton<IPipe>(sp => sp.GetRequiredService<PipeClient>());
        services.AddSingleton<AgentServiceTime>();
        services.AddSingleton<CredentialStore>();
        services.AddSingleton<AgentCredentials>();
        // Built once at registration, from the OS description and the entry assembly's version.
        services.AddSingleton(new VersionInfo(RuntimeInformation.OSDescription, VersionInfo.GetVersion(Assembly.GetEntryAssembly()), Assembly.GetEntryAssembly()));

        services.AddSingleton<CollectorClient>();
        services.AddTransient<CollectorClientHandler>();
        services.AddTransient<GzipCompressingHandler>();
        // The named client uses CollectorClientHandler as its primary handler, with gzip
        // compression as a delegating handler in front of it. Both handlers are transient because
        // the client factory builds new handler chains from them.
        services.AddHttpClient(CollectorClient.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler<CollectorClientHandler>()
            .AddHttpMessageHandler<GzipCompressingHandler>();

        // The agent installs the guard's update (UpdateMe), which the guard downloaded.
        services.AddSingleton<IUpdateDownloaderUtilities, UpdateDownloaderUtilities>();
        services.AddSingleton<IUpdateDownloader, UpdateDownloader>();
        services.AddSingleton<IUpdateFiles, UpdateFiles>();
        services.AddSingleton<StateManager>();

        // Evaluated once here. Input that is not redirected means a terminal is attached, which
        // selects the console variants below.
        bool interactive = !Console.IsInputRedirected;
        // The first match wins: console when interactive, otherwise Windows, otherwise Linux,
        // otherwise the empty control.
        services.AddSingleton<ServiceControl>(sp =>
            interactive ? ActivatorUtilities.CreateInstance<ServiceControlConsole>(sp)
            : isOSPlatform(OSPlatform.Windows) ? ActivatorUtilities.CreateInstance<ServiceControlWindows>(sp)
            : isOSPlatform(OSPlatform.Linux) ? ActivatorUtilities.CreateInstance<ServiceControlLinux>(sp)
            : ActivatorUtilities.CreateInstance<ServiceControlEmpty>(sp));
        // IServiceControl forwards to the same ServiceControl singleton.
        services.AddSingleton<IServiceControl>(sp => sp.GetRequiredService<ServiceControl>());
        // Interactive runs take typed commands. Other runs use LocalControlHandler.
        services.AddSingleton<IControl>(sp => interactive
            ? ActivatorUtilities.CreateInstance<LocalCommandHandler>(sp)
            : ActivatorUtilities.CreateInstance<LocalControlHandler>(sp));

        // The host starts hosted services in registration order.
        services.AddHostedService<ServiceWorker>();
        services.AddHostedService<StateWorker>();
        services.AddHostedService<CollectorWorker>();
        services.AddHostedService<SensorServiceWorker>();
        services.AddHostedService<ControlWorker>();
    }

    /// <summary>
    /// Registers TClass as a singleton and TInterface as a factory that forwards to it. Resolving
    /// either name then gives the same object instead of two separate singletons.
    /// </summary>
    private static void AddSingleton<TInterface, TClass>(IServiceCollection services) where TClass : class, TInterface where TInterface : class
    {
        services.AddSingleton<TClass>();
        services.AddSingleton<TInterface>(sp => sp.GetRequiredService<TClass>());
    }
}
