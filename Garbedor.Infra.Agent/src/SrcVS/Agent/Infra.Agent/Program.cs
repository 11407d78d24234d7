/*
 * Entry point. It sets the content root to the entry assembly's directory and runs a generic host
 * whose logging and services are configured by AgentSetup, so the agent can run as a Windows
 * service or under systemd.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using Garbedor.Infra.Agent.Lib;

namespace Garbedor.Infra.Agent;

public class Program
{
    public static void Main(string[] args)
    {
        string root = Assembly.GetEntryAssembly().Location;
        // Keeps the trailing separator, for example "/opt/agent/Agent.dll" becomes "/opt/agent/",
        // so relative paths do not depend on the working directory the service manager chooses.
        root = root[..(root.LastIndexOf(Path.DirectorySeparatorChar) + 1)];

        CreateHostBuilder(args, root)
          .Build()
          .Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args,
      string root)
    {
        return Host.CreateDefaultBuilder(args)
            .UseContentRoot(root)
            .ConfigureLogging((hostbuilderContext, logging) =>
            {
                AgentSetup.AddLogging(logging, hostbuilderContext.Configuration, args);
            })
            .ConfigureServices((hostContext, services) =>
            {
                // RuntimeInformation.IsOSPlatform is passed as a delegate for the platform checks
                // made during setup.
                AgentSetup.AddServices(services, hostContext.Configuration, args, RuntimeInformation.IsOSPlatform);
            })
            .UseWindowsService()
            .UseSystemd()
            ;
    }
}
