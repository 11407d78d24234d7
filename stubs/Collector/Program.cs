// Stand-in for the central collector: the server that registers and commands many agents. It is not rebuilt here;
// this small program answers the agent's two calls the way the agent's code (CollectorClient, CollectorHandler,
// RegisterAgent) expects, so that registration and the message exchange can be run and watched on one machine.
//
// Start:
//   dotnet run --project stubs/Collector -- --defs stubs/Collector/example-defs.json [--port 5080]
//       [--user portaluser] [--password secret] [--interval 5]
//
//   --port      TCP port on 127.0.0.1 (default 5080); the agent's CollectorUrl is then http://127.0.0.1:5080
//   --user      portal user name accepted by /Register (default portaluser)
//   --password  portal password accepted by /Register (default secret)
//   --defs      JSON file holding one Defs object in the wire form (short DataMember names, see example-defs.json);
//               required. It is read again whenever its last-write time changes.
//   --interval  seconds between the agent's calls, set through Response.NextRequest (default 5)
//   --sensors   folder of the plug-in DLLs (default Garbedor.Infra.Agent/bin/Debug/net10.0 under the current
//               directory, else the stand-in's own folder)
//   --release   JSON file holding one AgentReleaseData in the wire form (NV version, DU download URL, AGU guard update,
//               FN file name, FH hash, FHA hash algorithm, FC file count), sent once, in the next answer to /Message
//
// Render a sensor result without an agent (e.g. a server-only sensor), print as below and exit:
//   dotnet run --project stubs/Collector -- --render result.json --binary Garbedor.Infra.Sensor.External.Http
//       [--definition def.json] [--address 127.0.0.1] [--class <agent class>] [--sensors <folder>]
//   result.json holds one serialized sensor result (a value of DeviceResultPart.Results), def.json the sensor's
//   definition (default {}); the period end is now.
//
// Answers (all PUT, JSON, request body plain or gzip, HTTP Basic authentication):
//   /Register  Basic portal user:password. Right: a RegistrationResponse with a new agent name and password, also
//              written to agents.json next to the defs file. Wrong: 400 with an ExceptionInfo whose code is
//              user_unknown (CollectorClient turns it into UserUnknownConsoleException).
//   /Message   Basic agent name:password of an agent in memory or in agents.json; unknown: 401. Prints every message
//              part received ("[part] <Type> <body JSON>") and answers a Response with CurrentTime, NextRequest and,
//              on the agent's first call, on a CheckDefs or RequestDef part or after the defs file changed, the Defs.
//              After answering, each DeviceResult part (per sensor result) and SensorStatusChange part is rendered
//              by the sensor's server class (SensorRenderer): "[render] <sensor id> ... <server class>", then
//              "  channel <id> <name> = <value>", "  log <LogRecord JSON>" and "  block <type> <JSON>" lines.
// Removing an agent from agents.json (or deleting the file) while the stand-in runs makes that agent get 401.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.Shared.Messaging;

namespace Garbedor.Collector.Stub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var stdout = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            Console.SetOut(stdout);

            string[] known = { "--port", "--user", "--password", "--defs", "--interval", "--sensors", "--render", "--binary", "--class", "--definition", "--address", "--release" };
            var options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i += 2)
            {
                if (!known.Contains(args[i]))
                {
                    Console.Error.WriteLine($"Unknown option '{args[i]}'.");
                    return Usage();
                }
                options[args[i]] = i + 1 < args.Length ? args[i + 1] : null;
            }

            string user = options.GetValueOrDefault("--user", "portaluser");
            string password = options.GetValueOrDefault("--password", "secret");
            string defsPath = options.GetValueOrDefault("--defs");
            string sensors = options.GetValueOrDefault("--sensors");
            string render = options.GetValueOrDefault("--render");
            string release = options.GetValueOrDefault("--release");

            if (render != null)
            {
                return Render(new SensorRenderer(sensors), render, options.GetValueOrDefault("--binary"), options.GetValueOrDefault("--class"),
                    options.GetValueOrDefault("--definition"), options.GetValueOrDefault("--address"));
            }

            if (string.IsNullOrEmpty(defsPath) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
            {
                return Usage();
            }

            defsPath = Path.GetFullPath(defsPath);
            if (!File.Exists(defsPath))
            {
                Console.Error.WriteLine($"Defs file '{defsPath}' does not exist.");
                return 2;
            }

            var collector = new StubCollector(int.Parse(options.GetValueOrDefault("--port", "5080")), user, password, defsPath,
                int.Parse(options.GetValueOrDefault("--interval", "5")), new SensorRenderer(sensors));
            collector.Release = release != null ? JsonEngine.FromJson<AgentReleaseData>(File.ReadAllText(release)) : null;
            collector.Run();
            return 0;
        }

        private static int Render(SensorRenderer renderer, string resultPath, string binary, string agentClass, string definitionPath, string address)
        {
            if (string.IsNullOrEmpty(binary))
            {
                return Usage();
            }

            foreach (string path in new[] { resultPath, definitionPath }.Where(p => p != null && !File.Exists(p)))
            {
                Console.Error.WriteLine($"File '{path}' does not exist.");
                return 2;
            }

            string definition = definitionPath != null ? File.ReadAllText(definitionPath) : "{}";
            renderer.RenderResult(Path.GetFileName(resultPath), binary, agentClass, definition, address, File.ReadAllText(resultPath), DateTime.UtcNow);
            return 0;
        }

        private static int Usage()
        {
            Console.Error.WriteLine("Usage: Garbedor.Collector.Stub --defs <defs.json> [--port 5080] [--user portaluser] [--password secret] [--interval 5] [--sensors <folder>] [--release <release.json>]");
            Console.Error.WriteLine("       Garbedor.Collector.Stub --render <result.json> --binary <assembly name> [--definition <def.json>] [--address <device address>] [--class <agent class>] [--sensors <folder>]");
            return 2;
        }
    }
}
