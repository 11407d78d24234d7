using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Garbedor.Infra.Agent;
using Garbedor.ServiceGuard.Lib.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garbedor.Tests
{
    /// <summary>
    /// The agent's services as AgentSetup joins them, on a pipe of their own. AgentSetup picks the console service
    /// control when stdin is a terminal; under the test runner it is not, so consoleControl sets it.
    /// </summary>
    internal static class AgentProvider
    {
        public static ServiceProvider Create(string collectorUrl, Dictionary<string, string> settings = null, bool consoleControl = true, ILoggerProvider log = null)
        {
            // The copy keeps the caller's settings. The four keys below replace any of the same
            // name.
            var values = new Dictionary<string, string>(settings ?? new())
            {
                ["Pipe:Name"] = "GarbedorAgentTest" + Guid.NewGuid().ToString("N"),
                ["Collector:CollectorUrl"] = collectorUrl,
                ["ServiceControl:ServiceName"] = "Garbedor.ServiceGuard",
                ["ServiceControl:ProcessName"] = "Garbedor.ServiceGuard",
            };
            var services = new ServiceCollection();
            services.AddLogging(b => { if (log != null) b.AddProvider(log); });
            AgentSetup.AddServices(services, new ConfigurationBuilder().AddInMemoryCollection(values).Build(), Array.Empty<string>(), RuntimeInformation.IsOSPlatform);
            if (consoleControl)
            {
                // This is added after AddServices, and GetService returns the last registration,
                // so this control wins over AgentSetup's choice.
                services.AddSingleton<ServiceControl>(sp => ActivatorUtilities.CreateInstance<ServiceControlConsole>(sp));
            }
            return services.BuildServiceProvider();
        }
    }
}
