/*
 * Builds the default generic host with the guard's services and runs it until it stops.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;

namespace Garbedor.ServiceGuard;

public class Program
{
    public static void Main(string[] args)
    {
        // Using the executable's folder as content root lets configuration files be found whatever
        // the working directory is.
        CreateHostBuilder(args, AppContext.BaseDirectory)
          .Build()
          .Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args, string root)
    {
        return Host.CreateDefaultBuilder(args)
            .UseContentRoot(root)
            .ConfigureServices((hostContext, services) =>
            {
                GuardSetup.AddServices(services, hostContext.Configuration, RuntimeInformation.IsOSPlatform);
            });
    }
}
